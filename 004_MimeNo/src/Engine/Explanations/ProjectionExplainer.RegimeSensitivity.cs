/*
 * Adds the explanation entries for one sensitivity-scenario row to an ExplanationBuilder. It works
 * through one block per solvency regime in a fixed order, from the ICS down to the S&P capital
 * model. Each block first asks SolvencyCalculationEngine whether the regime is enabled for
 * ctx.Run, which sets the wording of the reason text. It then opens a group and branches on the
 * row's Calculated flag for that regime. When the regime is calculated, the scenario and Base
 * figures go in as inputs, and the strings returned by those Input calls become the operands of
 * the Derive calls for changes and ratios; otherwise every item id of the block is written as not
 * applicable with one shared reason. The method only reads row and ctx and writes everything to b,
 * so the order of the calls sets the order of the entries.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class ProjectionExplainer : ICellExplainer
{
    /// <summary>
    /// The regime figures of the scenario: each enabled regime is recalculated on the scenario balance sheet
    /// and shown next to the Base scenario's own figure and the implied change. Switched-off and incomplete
    /// results are recorded as not applicable.
    /// </summary>
    private static void AddRegimeSensitivity(
        ExplanationBuilder b,
        SensitivityScenarioResult row,
        ExplanationContext ctx)
    {
        // Reason text shared by every not-applicable ICS item further down. The run-level switch
        // separates two cases. If the ICS is enabled, it was requested but this scenario has no
        // complete result. If it is disabled, it was never computed for the sensitivity run. The
        // text is built before the branch, although only the not-calculated branch reads it. The
        // group description that follows repeats the same switch test to pick its own shorter
        // wording.
        string odpGroupHead = SolvencyCalculationEngine.IsInsuranceCapitalStandardEnabled(ctx.Run)
            ? "Not calculated under this scenario: the ICS result is incomplete (see the Insurance Capital Standard results page)."
            : "Not calculated: the Insurance Capital Standard was switched off for the sensitivity run.";

        // Heading for the ICS block. The description has three possible outcomes. A calculated row
        // gets the recalculation summary. An uncalculated row gets "no result" when the switch is
        // on and "off" when it is not. IcsCalculated is tested before the switch, so a row marked
        // calculated always gets the summary whatever the switch returns.
        b.Group(
            "Insurance Capital Standard under the scenario",
            row.IcsCalculated
                ? "The ICS requirement is recalculated on the scenario balance sheet with the ICS curves moved by the scenario. Supplied capital resources and MAV totals stay at their Base values."
                : (SolvencyCalculationEngine.IsInsuranceCapitalStandardEnabled(ctx.Run)
                    ? "The ICS has no result under this scenario."
                    : "The Insurance Capital Standard is off."));

        // Both branches emit the same nine item ids: status, the PCR trio, the capital-resources
        // trio and the two ratios, each tied to the same cell. So every ICS column of the row gets
        // exactly one entry whether or not the regime ran. Any item added to one branch has to be
        // added to the other to keep that pairing.
        if (row.IcsCalculated)
        {
            // Status goes in as plain text with no regulation reference. The null and empty-string
            // arguments fill the two positional parameters that come before the named cells
            // argument.
            b.Text("sens.ics.status", "ICS status", row.IcsStatus,
                "Calculation status of the ICS under the scenario",
                null, "", cells: ["IcsStatus"]);

            // The string returned by Input is this item's reference. The Derive calls below take
            // such references as formula operands, so each Input has to run before any Derive that
            // names its result. A reordering that moved a Derive above its Input would not
            // compile, because the local would not yet exist.
            string? pcr = b.Input("sens.ics.pcr", "Prescribed capital requirement",
                row.IcsPrescribedCapitalRequirement, ExplanationFormat.Amount,
                "ICS prescribed capital requirement recalculated under the scenario", Regulation.Ics.Pcr, cells: ["IcsPrescribedCapitalRequirement"]);

            // The Base figure of the same sensitivity run. It is kept in its own local so that the
            // PCR change and the Base ratio can both point to it.
            string? pcrBase = b.Input("sens.ics.pcr.base", "Base-scenario prescribed capital requirement",
                row.IcsBasePrescribedCapitalRequirement, ExplanationFormat.Amount,
                "ICS prescribed capital requirement of the Base scenario of the same sensitivity run", Regulation.Ics.Pcr, cells: ["IcsBasePrescribedCapitalRequirement"]);

            // The value passed is the precomputed row.IcsPcrChange. The template and operand array
            // only describe how that value relates to the two inputs. {0} takes the first array
            // entry (scenario) and {1} the second (Base). For example, a scenario PCR of 120 and a
            // Base PCR of 100 give 120 − 100 = 20, so a positive change means the requirement rose
            // under the scenario. Swapping the two entries would describe the opposite sign.
            Derive(b, "sens.ics.pcr.change", "PCR change", row.IcsPcrChange, "{0}-{1}",
                [pcr, pcrBase],
                "Scenario PCR − Base PCR", "Change in the prescribed capital requirement against the Base scenario",
                ExplanationFormat.Amount,
                cells: ["IcsPcrChange"]);

            // Scenario capital resources after tier limits. This reference becomes the numerator
            // of the scenario ratio further down and the minuend of the capital change.
            string? cr = b.Input("sens.ics.cr", "Capital resources",
                row.IcsCapitalResources, ExplanationFormat.Amount,
                "ICS capital resources after tier limits under the scenario", Regulation.Ics.CapitalResources, cells: ["IcsCapitalResources"]);

            string? crBase = b.Input("sens.ics.cr.base", "Base-scenario capital resources",
                row.IcsBaseCapitalResources, ExplanationFormat.Amount,
                "ICS capital resources of the Base scenario of the same sensitivity run", Regulation.Ics.CapitalResources, cells: ["IcsBaseCapitalResources"]);

            // Capital change uses the same operand order as the PCR change, scenario first. For
            // example, 240 against a Base of 250 gives 240 − 250 = −10, a fall in capital under
            // the scenario.
            Derive(b, "sens.ics.cr.change", "Capital resources change", row.IcsCapitalResourcesChange, "{0}-{1}",
                [cr, crBase],
                "Scenario capital resources − Base capital resources", "Change in capital resources against the Base scenario",
                ExplanationFormat.Amount,
                cells: ["IcsCapitalResourcesChange"]);

            // The scenario ratio is nullable. The type pattern both tests for a value and unwraps
            // it into a plain double, which this Derive call receives. A null skips the
            // derivation, and the same id is written as not applicable instead, so the id still
            // appears exactly once.
            if (row.IcsCapitalRatio is double ratio)
            {
                // Operands are capital first and requirement second, matching {0}/{1}. For
                // example, 240 and 120 give 240 / 120 = 2.0. The note is added only when the basis
                // text contains "ndicative". Leaving off the first letter lets the ordinal,
                // case-sensitive Contains match both "Indicative" and "indicative". Any other
                // basis gives an empty note.
                Derive(b, "sens.ics.ratio", "ICS ratio", ratio, "{0}/{1}",
                    [cr, pcr],
                    "Capital resources ÷ prescribed capital requirement", "ICS ratio under the scenario",
                    ExplanationFormat.Ratio, Regulation.Ics.Ratio,
                    cells: ["IcsCapitalRatio"],
                    note: row.IcsRatioBasis.Contains("ndicative", StringComparison.Ordinal)
                        ? $"Basis: {row.IcsRatioBasis}. An indicative ratio uses every calculated module where some positions are not covered; it is not the effective ICS ratio."
                        : "");
            }
            else
            {
                // Reached when the ICS ran but the row carries no scenario ratio. The reason names
                // the two cases the row leaves open: a requirement that is not positive, or an
                // incomplete result. The Ratio format and regulation reference match the derived
                // form, so the entry looks the same apart from its value.
                b.NotApplicable("sens.ics.ratio", "ICS ratio", "No ratio: the requirement is not positive or the ICS result is incomplete.",
                    ExplanationFormat.Ratio, Regulation.Ics.Ratio, cells: ["IcsCapitalRatio"]);
            }

            // The Base ratio is tested apart from the scenario ratio, because either can be
            // missing while the other exists. For example, a scenario PCR pushed to zero leaves
            // the scenario ratio null while the Base ratio is still present.
            if (row.IcsBaseCapitalRatio is double baseRatio)
            {
                // Built only from the Base references captured earlier, never from the scenario
                // ones. For example, Base capital 250 and Base PCR 100 give 250 / 100 = 2.5. No
                // basis note is attached to the Base ratio, even when the scenario one carries
                // one.
                Derive(b, "sens.ics.ratio.base", "Base-scenario ICS ratio", baseRatio, "{0}/{1}",
                    [crBase, pcrBase],
                    "Base capital resources ÷ Base prescribed capital requirement", "ICS ratio of the Base scenario",
                    ExplanationFormat.Ratio, Regulation.Ics.Ratio,
                    cells: ["IcsBaseCapitalRatio"]);
            }
            else
            {
                b.NotApplicable("sens.ics.ratio.base", "Base-scenario ICS ratio", "No ratio in the Base scenario.",
                    ExplanationFormat.Ratio, Regulation.Ics.Ratio, cells: ["IcsBaseCapitalRatio"]);
            }
        }
        else
        {
            // Not-calculated branch. Status, the six amounts and both ratios all carry the reason
            // text chosen at the top of the block. That text therefore says either "incomplete" or
            // "switched off", depending only on the ICS switch.
            b.NotApplicable("sens.ics.status", "ICS status", odpGroupHead, ExplanationFormat.Text, cells: ["IcsStatus"]);
            // Each tuple holds an id, a label and a source cell for the amount items, so one loop
            // writes all of them in the Amount format. Status and the two ratios sit outside the
            // table because they need the Text and Ratio formats. The ids and labels match those
            // used in the calculated branch.
            var notApplicablePositions = new (string Id, string Label, string Source)[]
            {
                ("sens.ics.pcr", "Prescribed capital requirement", "IcsPrescribedCapitalRequirement"),
                ("sens.ics.pcr.base", "Base-scenario prescribed capital requirement", "IcsBasePrescribedCapitalRequirement"),
                ("sens.ics.pcr.change", "PCR change", "IcsPcrChange"),
                ("sens.ics.cr", "Capital resources", "IcsCapitalResources"),
                ("sens.ics.cr.base", "Base-scenario capital resources", "IcsBaseCapitalResources"),
                ("sens.ics.cr.change", "Capital resources change", "IcsCapitalResourcesChange")
            };

            // Deconstructing each tuple gives the id, label and source cell. The source is wrapped
            // in a one-element collection for cells, matching the single cell each
            // calculated-branch item names.
            foreach (var (id, label, source) in notApplicablePositions)
            {
                b.NotApplicable(id, label, odpGroupHead, ExplanationFormat.Amount, cells: [source]);
            }

            b.NotApplicable("sens.ics.ratio", "ICS ratio", odpGroupHead, ExplanationFormat.Ratio, cells: ["IcsCapitalRatio"]);
            b.NotApplicable("sens.ics.ratio.base", "Base-scenario ICS ratio", odpGroupHead, ExplanationFormat.Ratio, cells: ["IcsBaseCapitalRatio"]);
        }

        // ----- Japan ESR, at the scenario ---------------------------------------------------------

        string esrGroupHead = SolvencyCalculationEngine.IsJapanEsrEnabled(ctx.Run)
            ? "Not calculated under this scenario: the ESR result is incomplete (see the Insurance Capital Standard results page, Japan ESR)."
            : "Not calculated: Japan ESR was switched off for the sensitivity run.";

        // Japan ESR group. It follows the same three-way description rule as the ICS, keyed on
        // EsrCalculated and the Japan ESR switch rather than on the ICS switch. So the ESR can
        // show "off" while the ICS shows a result, or the other way round.
        b.Group(
            "Japan ESR under the scenario",
            row.EsrCalculated
                ? "The ESR required capital is recalculated on the scenario balance sheet with the ICS curves (and the ESR curves) moved by the scenario, on the Japan ESR basis. Supplied capital resources and MAV totals stay at their Base values."
                : (SolvencyCalculationEngine.IsJapanEsrEnabled(ctx.Run)
                    ? "Japan ESR has no result under this scenario."
                    : "Japan ESR is off."));

        // Mirrors the ICS branch item for item under the sens.esr prefix. Both branches again emit
        // the same nine ids, with the cells named after the row's Esr properties.
        if (row.EsrCalculated)
        {
            b.Text("sens.esr.status", "ESR status", row.EsrStatus,
                "Calculation status of Japan ESR under the scenario",
                null, "", cells: ["EsrStatus"]);

            // The label reads "Required capital", but the cell is EsrPrescribedCapitalRequirement.
            // The reference kept here is the denominator of the ESR and the minuend of the
            // required-capital change.
            string? esrPcr = b.Input("sens.esr.pcr", "Required capital",
                row.EsrPrescribedCapitalRequirement, ExplanationFormat.Amount,
                "Japan ESR required capital recalculated under the scenario", Regulation.Ics.Pcr, cells: ["EsrPrescribedCapitalRequirement"]);

            string? esrPcrBase = b.Input("sens.esr.pcr.base", "Base-scenario required capital",
                row.EsrBasePrescribedCapitalRequirement, ExplanationFormat.Amount,
                "Japan ESR required capital of the Base scenario of the same sensitivity run", Regulation.Ics.Pcr, cells: ["EsrBasePrescribedCapitalRequirement"]);

            // Scenario minus Base, in array order. For example, 90 under the scenario and 80 in
            // Base give a change of 10, meaning more required capital under the scenario.
            Derive(b, "sens.esr.pcr.change", "Required capital change", row.EsrPcrChange, "{0}-{1}",
                [esrPcr, esrPcrBase],
                "Scenario required capital − Base required capital", "Change in the ESR required capital against the Base scenario",
                ExplanationFormat.Amount,
                cells: ["EsrPcrChange"]);

            // Qualifying capital under the scenario. It is both the numerator of the ESR and the
            // first operand of the qualifying-capital change.
            string? esrCr = b.Input("sens.esr.cr", "Qualifying capital",
                row.EsrCapitalResources, ExplanationFormat.Amount,
                "Japan ESR eligible capital after tier limits under the scenario", Regulation.Ics.CapitalResources, cells: ["EsrCapitalResources"]);

            string? esrCrBase = b.Input("sens.esr.cr.base", "Base-scenario qualifying capital",
                row.EsrBaseCapitalResources, ExplanationFormat.Amount,
                "Japan ESR eligible capital of the Base scenario of the same sensitivity run", Regulation.Ics.CapitalResources, cells: ["EsrBaseCapitalResources"]);

            Derive(b, "sens.esr.cr.change", "Qualifying capital change", row.EsrCapitalResourcesChange, "{0}-{1}",
                [esrCr, esrCrBase],
                "Scenario qualifying capital − Base qualifying capital", "Change in the ESR eligible capital against the Base scenario",
                ExplanationFormat.Amount,
                cells: ["EsrCapitalResourcesChange"]);

            // Same rule as the ICS ratio: unwrap the nullable value, or write the id as not
            // applicable. The indicative note here leaves out the ICS sentence about the effective
            // ratio.
            if (row.EsrCapitalRatio is double esrRatio)
            {
                // Qualifying capital over required capital. For example, 180 / 90 = 2.0. The note
                // is chosen by the same "ndicative" substring test, here applied to EsrRatioBasis.
                Derive(b, "sens.esr.ratio", "ESR", esrRatio, "{0}/{1}",
                    [esrCr, esrPcr],
                    "Qualifying capital ÷ required capital", "ESR under the scenario",
                    ExplanationFormat.Ratio, Regulation.Ics.Ratio,
                    cells: ["EsrCapitalRatio"],
                    note: row.EsrRatioBasis.Contains("ndicative", StringComparison.Ordinal)
                        ? $"Basis: {row.EsrRatioBasis}. An indicative ratio uses every calculated module where some positions are not covered."
                        : "");
            }
            else
            {
                b.NotApplicable("sens.esr.ratio", "ESR", "No ratio: the required capital is not positive or the ESR result is incomplete.",
                    ExplanationFormat.Ratio, Regulation.Ics.Ratio, cells: ["EsrCapitalRatio"]);
            }

            // The Base ESR is unwrapped on its own. A missing Base value does not affect the
            // scenario ESR just written.
            if (row.EsrBaseCapitalRatio is double esrBaseRatio)
            {
                Derive(b, "sens.esr.ratio.base", "Base-scenario ESR", esrBaseRatio, "{0}/{1}",
                    [esrCrBase, esrPcrBase],
                    "Base qualifying capital ÷ Base required capital", "ESR of the Base scenario",
                    ExplanationFormat.Ratio, Regulation.Ics.Ratio,
                    cells: ["EsrBaseCapitalRatio"]);
            }
            else
            {
                b.NotApplicable("sens.esr.ratio.base", "Base-scenario ESR", "No ratio in the Base scenario.",
                    ExplanationFormat.Ratio, Regulation.Ics.Ratio, cells: ["EsrBaseCapitalRatio"]);
            }
        }
        else
        {
            // Every not-applicable ESR item uses esrGroupHead. The reason a user sees therefore
            // depends on the Japan ESR switch alone.
            b.NotApplicable("sens.esr.status", "ESR status", esrGroupHead, ExplanationFormat.Text, cells: ["EsrStatus"]);
            var notApplicablePositions = new (string Id, string Label, string Source)[]
            {
                ("sens.esr.pcr", "Required capital", "EsrPrescribedCapitalRequirement"),
                ("sens.esr.pcr.base", "Base-scenario required capital", "EsrBasePrescribedCapitalRequirement"),
                ("sens.esr.pcr.change", "Required capital change", "EsrPcrChange"),
                ("sens.esr.cr", "Qualifying capital", "EsrCapitalResources"),
                ("sens.esr.cr.base", "Base-scenario qualifying capital", "EsrBaseCapitalResources"),
                ("sens.esr.cr.change", "Qualifying capital change", "EsrCapitalResourcesChange")
            };

            foreach (var (id, label, source) in notApplicablePositions)
            {
                b.NotApplicable(id, label, esrGroupHead, ExplanationFormat.Amount, cells: [source]);
            }

            b.NotApplicable("sens.esr.ratio", "ESR", esrGroupHead, ExplanationFormat.Ratio, cells: ["EsrCapitalRatio"]);
            b.NotApplicable("sens.esr.ratio.base", "Base-scenario ESR", esrGroupHead, ExplanationFormat.Ratio, cells: ["EsrBaseCapitalRatio"]);
        }

        // ----- Korea K-ICS, at the scenario -------------------------------------------------------

        string kicsGroupHead = SolvencyCalculationEngine.IsKoreaKicsEnabled(ctx.Run)
            ? "Not calculated under this scenario: the K-ICS result is incomplete (see the Insurance Capital Standard results page, Korea K-ICS)."
            : "Not calculated: Korea K-ICS was switched off for the sensitivity run.";

        // Korea K-ICS group, with the same three-way description driven by KicsCalculated and the
        // K-ICS switch.
        b.Group(
            "Korea K-ICS under the scenario",
            row.KicsCalculated
                ? "The K-ICS required capital is recalculated on the scenario balance sheet with the ICS curves (and the K-ICS curves) moved by the scenario, on the Korea K-ICS basis. Supplied capital resources and MAV totals stay at their Base values."
                : (SolvencyCalculationEngine.IsKoreaKicsEnabled(ctx.Run)
                    ? "Korea K-ICS has no result under this scenario."
                    : "Korea K-ICS is off."));

        // Same nine-item layout under sens.kics. The labels say required and available capital,
        // while the row fields keep the PrescribedCapitalRequirement and CapitalResources names
        // used across this family.
        if (row.KicsCalculated)
        {
            b.Text("sens.kics.status", "K-ICS status", row.KicsStatus,
                "Calculation status of Korea K-ICS under the scenario",
                null, "", cells: ["KicsStatus"]);

            string? kicsPcr = b.Input("sens.kics.pcr", "Required capital",
                row.KicsPrescribedCapitalRequirement, ExplanationFormat.Amount,
                "Korea K-ICS required capital recalculated under the scenario", Regulation.Ics.Pcr, cells: ["KicsPrescribedCapitalRequirement"]);

            string? kicsPcrBase = b.Input("sens.kics.pcr.base", "Base-scenario required capital",
                row.KicsBasePrescribedCapitalRequirement, ExplanationFormat.Amount,
                "Korea K-ICS required capital of the Base scenario of the same sensitivity run", Regulation.Ics.Pcr, cells: ["KicsBasePrescribedCapitalRequirement"]);

            // Scenario required capital minus Base required capital. For example, 75 against 70
            // gives 5.
            Derive(b, "sens.kics.pcr.change", "Required capital change", row.KicsPcrChange, "{0}-{1}",
                [kicsPcr, kicsPcrBase],
                "Scenario required capital − Base required capital", "Change in the K-ICS required capital against the Base scenario",
                ExplanationFormat.Amount,
                cells: ["KicsPcrChange"]);

            string? kicsCr = b.Input("sens.kics.cr", "Available capital",
                row.KicsCapitalResources, ExplanationFormat.Amount,
                "Korea K-ICS available capital after the tier limits under the scenario", Regulation.Ics.CapitalResources, cells: ["KicsCapitalResources"]);

            string? kicsCrBase = b.Input("sens.kics.cr.base", "Base-scenario available capital",
                row.KicsBaseCapitalResources, ExplanationFormat.Amount,
                "Korea K-ICS available capital of the Base scenario of the same sensitivity run", Regulation.Ics.CapitalResources, cells: ["KicsBaseCapitalResources"]);

            Derive(b, "sens.kics.cr.change", "Available capital change", row.KicsCapitalResourcesChange, "{0}-{1}",
                [kicsCr, kicsCrBase],
                "Scenario available capital − Base available capital", "Change in the K-ICS available capital against the Base scenario",
                ExplanationFormat.Amount,
                cells: ["KicsCapitalResourcesChange"]);

            // Nullable K-ICS ratio. A value is derived from the references kept above; a null
            // falls to a not-applicable item with the same id.
            if (row.KicsCapitalRatio is double kicsRatio)
            {
                // Available capital over required capital. For example, 150 / 75 = 2.0. The note
                // appears only when KicsRatioBasis contains "ndicative".
                Derive(b, "sens.kics.ratio", "K-ICS ratio", kicsRatio, "{0}/{1}",
                    [kicsCr, kicsPcr],
                    "Available capital ÷ required capital", "K-ICS ratio under the scenario",
                    ExplanationFormat.Ratio, Regulation.Ics.Ratio,
                    cells: ["KicsCapitalRatio"],
                    note: row.KicsRatioBasis.Contains("ndicative", StringComparison.Ordinal)
                        ? $"Basis: {row.KicsRatioBasis}. An indicative ratio uses every calculated module where some positions are not covered."
                        : "");
            }
            else
            {
                b.NotApplicable("sens.kics.ratio", "K-ICS ratio", "No ratio: the required capital is not positive or the K-ICS result is incomplete.",
                    ExplanationFormat.Ratio, Regulation.Ics.Ratio, cells: ["KicsCapitalRatio"]);
            }

            // The Base K-ICS ratio is checked on its own, so a missing Base value does not block
            // the scenario ratio.
            if (row.KicsBaseCapitalRatio is double kicsBaseRatio)
            {
                Derive(b, "sens.kics.ratio.base", "Base-scenario K-ICS ratio", kicsBaseRatio, "{0}/{1}",
                    [kicsCrBase, kicsPcrBase],
                    "Base available capital ÷ Base required capital", "K-ICS ratio of the Base scenario",
                    ExplanationFormat.Ratio, Regulation.Ics.Ratio,
                    cells: ["KicsBaseCapitalRatio"]);
            }
            else
            {
                b.NotApplicable("sens.kics.ratio.base", "Base-scenario K-ICS ratio", "No ratio in the Base scenario.",
                    ExplanationFormat.Ratio, Regulation.Ics.Ratio, cells: ["KicsBaseCapitalRatio"]);
            }
        }
        else
        {
            b.NotApplicable("sens.kics.status", "K-ICS status", kicsGroupHead, ExplanationFormat.Text, cells: ["KicsStatus"]);
            // The same six amount ids and labels as the calculated branch, each marked not
            // applicable with the K-ICS reason. Status and both ratios are written around the
            // loop.
            var notApplicablePositions = new (string Id, string Label, string Source)[]
            {
                ("sens.kics.pcr", "Required capital", "KicsPrescribedCapitalRequirement"),
                ("sens.kics.pcr.base", "Base-scenario required capital", "KicsBasePrescribedCapitalRequirement"),
                ("sens.kics.pcr.change", "Required capital change", "KicsPcrChange"),
                ("sens.kics.cr", "Available capital", "KicsCapitalResources"),
                ("sens.kics.cr.base", "Base-scenario available capital", "KicsBaseCapitalResources"),
                ("sens.kics.cr.change", "Available capital change", "KicsCapitalResourcesChange")
            };

            foreach (var (id, label, source) in notApplicablePositions)
            {
                b.NotApplicable(id, label, kicsGroupHead, ExplanationFormat.Amount, cells: [source]);
            }

            b.NotApplicable("sens.kics.ratio", "K-ICS ratio", kicsGroupHead, ExplanationFormat.Ratio, cells: ["KicsCapitalRatio"]);
            b.NotApplicable("sens.kics.ratio.base", "Base-scenario K-ICS ratio", kicsGroupHead, ExplanationFormat.Ratio, cells: ["KicsBaseCapitalRatio"]);
        }

        // ----- Taiwan TW-ICS, at the scenario -----------------------------------------------------

        string twIcsGroupHead = SolvencyCalculationEngine.IsTaiwanIcsEnabled(ctx.Run)
            ? "Not calculated under this scenario: the TW-ICS result is incomplete (see the Insurance Capital Standard results page, Taiwan TW-ICS)."
            : "Not calculated: Taiwan TW-ICS was switched off for the sensitivity run.";

        // Taiwan TW-ICS group. The calculated description mentions the ICS curves and any TW-ICS
        // curves, and it is chosen by TwIcsCalculated.
        b.Group(
            "Taiwan TW-ICS under the scenario",
            row.TwIcsCalculated
                ? "The TW-ICS risk capital is recalculated on the scenario balance sheet with the ICS curves (and any TW-ICS curves) moved by the scenario, on the Taiwan TW-ICS basis. Supplied capital resources and MAV totals stay at their Base values."
                : (SolvencyCalculationEngine.IsTaiwanIcsEnabled(ctx.Run)
                    ? "Taiwan TW-ICS has no result under this scenario."
                    : "Taiwan TW-ICS is off."));

        // Same nine-item layout under sens.twics, with risk capital as the requirement and own
        // capital as the resources.
        if (row.TwIcsCalculated)
        {
            b.Text("sens.twics.status", "TW-ICS status", row.TwIcsStatus,
                "Calculation status of Taiwan TW-ICS under the scenario",
                null, "", cells: ["TwIcsStatus"]);

            string? twIcsPcr = b.Input("sens.twics.pcr", "Risk capital",
                row.TwIcsPrescribedCapitalRequirement, ExplanationFormat.Amount,
                "Taiwan TW-ICS risk capital recalculated under the scenario", Regulation.Ics.Pcr, cells: ["TwIcsPrescribedCapitalRequirement"]);

            string? twIcsPcrBase = b.Input("sens.twics.pcr.base", "Base-scenario risk capital",
                row.TwIcsBasePrescribedCapitalRequirement, ExplanationFormat.Amount,
                "Taiwan TW-ICS risk capital of the Base scenario of the same sensitivity run", Regulation.Ics.Pcr, cells: ["TwIcsBasePrescribedCapitalRequirement"]);

            // Scenario risk capital minus Base risk capital. For example, 60 against 64 gives −4,
            // a lower requirement under the scenario.
            Derive(b, "sens.twics.pcr.change", "Risk capital change", row.TwIcsPcrChange, "{0}-{1}",
                [twIcsPcr, twIcsPcrBase],
                "Scenario risk capital − Base risk capital", "Change in the TW-ICS risk capital against the Base scenario",
                ExplanationFormat.Amount,
                cells: ["TwIcsPcrChange"]);

            string? twIcsCr = b.Input("sens.twics.cr", "Own capital",
                row.TwIcsCapitalResources, ExplanationFormat.Amount,
                "Taiwan TW-ICS own capital after the tier limits under the scenario", Regulation.Ics.CapitalResources, cells: ["TwIcsCapitalResources"]);

            string? twIcsCrBase = b.Input("sens.twics.cr.base", "Base-scenario own capital",
                row.TwIcsBaseCapitalResources, ExplanationFormat.Amount,
                "Taiwan TW-ICS own capital of the Base scenario of the same sensitivity run", Regulation.Ics.CapitalResources, cells: ["TwIcsBaseCapitalResources"]);

            Derive(b, "sens.twics.cr.change", "Own capital change", row.TwIcsCapitalResourcesChange, "{0}-{1}",
                [twIcsCr, twIcsCrBase],
                "Scenario own capital − Base own capital", "Change in the TW-ICS own capital against the Base scenario",
                ExplanationFormat.Amount,
                cells: ["TwIcsCapitalResourcesChange"]);

            // Nullable TW-ICS ratio. The value is unwrapped for Derive; otherwise a not-applicable
            // entry keeps the id present.
            if (row.TwIcsCapitalRatio is double twIcsRatio)
            {
                // Own capital over risk capital. For example, 120 / 60 = 2.0. The indicative note
                // is driven by TwIcsRatioBasis.
                Derive(b, "sens.twics.ratio", "TW-ICS capital adequacy ratio", twIcsRatio, "{0}/{1}",
                    [twIcsCr, twIcsPcr],
                    "Own capital ÷ risk capital", "TW-ICS capital adequacy ratio under the scenario",
                    ExplanationFormat.Ratio, Regulation.Ics.Ratio,
                    cells: ["TwIcsCapitalRatio"],
                    note: row.TwIcsRatioBasis.Contains("ndicative", StringComparison.Ordinal)
                        ? $"Basis: {row.TwIcsRatioBasis}. An indicative ratio uses every calculated module where some positions are not covered."
                        : "");
            }
            else
            {
                b.NotApplicable("sens.twics.ratio", "TW-ICS capital adequacy ratio", "No ratio: the required capital is not positive or the TW-ICS result is incomplete.",
                    ExplanationFormat.Ratio, Regulation.Ics.Ratio, cells: ["TwIcsCapitalRatio"]);
            }

            if (row.TwIcsBaseCapitalRatio is double twIcsBaseRatio)
            {
                Derive(b, "sens.twics.ratio.base", "Base-scenario TW-ICS capital adequacy ratio", twIcsBaseRatio, "{0}/{1}",
                    [twIcsCrBase, twIcsPcrBase],
                    "Base own capital ÷ Base risk capital", "TW-ICS capital adequacy ratio of the Base scenario",
                    ExplanationFormat.Ratio, Regulation.Ics.Ratio,
                    cells: ["TwIcsBaseCapitalRatio"]);
            }
            else
            {
                b.NotApplicable("sens.twics.ratio.base", "Base-scenario TW-ICS capital adequacy ratio", "No ratio in the Base scenario.",
                    ExplanationFormat.Ratio, Regulation.Ics.Ratio, cells: ["TwIcsBaseCapitalRatio"]);
            }
        }
        else
        {
            // Not-calculated TW-ICS items use twIcsGroupHead, chosen from the Taiwan switch at the
            // top of this block.
            b.NotApplicable("sens.twics.status", "TW-ICS status", twIcsGroupHead, ExplanationFormat.Text, cells: ["TwIcsStatus"]);
            var notApplicablePositions = new (string Id, string Label, string Source)[]
            {
                ("sens.twics.pcr", "Risk capital", "TwIcsPrescribedCapitalRequirement"),
                ("sens.twics.pcr.base", "Base-scenario risk capital", "TwIcsBasePrescribedCapitalRequirement"),
                ("sens.twics.pcr.change", "Risk capital change", "TwIcsPcrChange"),
                ("sens.twics.cr", "Own capital", "TwIcsCapitalResources"),
                ("sens.twics.cr.base", "Base-scenario own capital", "TwIcsBaseCapitalResources"),
                ("sens.twics.cr.change", "Own capital change", "TwIcsCapitalResourcesChange")
            };

            foreach (var (id, label, source) in notApplicablePositions)
            {
                b.NotApplicable(id, label, twIcsGroupHead, ExplanationFormat.Amount, cells: [source]);
            }

            b.NotApplicable("sens.twics.ratio", "TW-ICS capital adequacy ratio", twIcsGroupHead, ExplanationFormat.Ratio, cells: ["TwIcsCapitalRatio"]);
            b.NotApplicable("sens.twics.ratio.base", "Base-scenario TW-ICS capital adequacy ratio", twIcsGroupHead, ExplanationFormat.Ratio, cells: ["TwIcsBaseCapitalRatio"]);
        }

        // ----- Bermuda BSCR, at the scenario ------------------------------------------------------

        string bmaGroupHead = SolvencyCalculationEngine.IsBermudaBscrEnabled(ctx.Run)
            ? "Not calculated under this scenario: the BSCR result is incomplete (see the Bermuda results page)."
            : "Not calculated: the Bermuda BSCR was switched off for the sensitivity run.";

        // Bermuda group. Its description is the only one here that names a linked result (SBA) and
        // says it is not carried into the scenario.
        b.Group(
            "Bermuda BSCR under the scenario",
            row.BermudaCalculated
                ? "The BSCR charges and the economic balance sheet are recalculated on the scenario balance sheet with the BMA curves moved by the scenario. A supplied eligible capital or ECR stays at its Base value, and the SBA result (a Base run) is not linked."
                : (SolvencyCalculationEngine.IsBermudaBscrEnabled(ctx.Run)
                    ? "The BSCR has no result under this scenario."
                    : "The Bermuda BSCR is off."));

        // The BSCR branch differs from the ICS family in three ways. It explains market risk
        // rather than a total requirement, it has no capital change, and it shows the Base ratio
        // as a given input rather than a derivation. Both branches still emit the same ten ids.
        if (row.BermudaCalculated)
        {
            b.Text("sens.bma.status", "BSCR status", row.BermudaStatus,
                "Calculation status of the BSCR under the scenario",
                null, "", cells: ["BermudaStatus"]);

            // Market risk under the scenario. Its reference is used only by the market-risk change
            // below.
            string? bmaMarket = b.Input("sens.bma.market", "BSCR market risk", row.BermudaMarketRisk,
                ExplanationFormat.Amount,
                "Market risk of the BSCR (fixed income, equity, interest rate and liquidity, currency, concentration) under the scenario",
                Regulation.Bscr.MarketRisk, cells: ["BermudaMarketRisk"]);

            string? bmaMarketBase = b.Input("sens.bma.market.base", "Base-scenario BSCR market risk", row.BermudaBaseMarketRisk,
                ExplanationFormat.Amount,
                "BSCR market risk of the Base scenario of the same sensitivity run",
                Regulation.Bscr.MarketRisk, cells: ["BermudaBaseMarketRisk"]);

            // Scenario market risk minus Base market risk. For example, 80 against 70 gives 10, a
            // higher market-risk charge under the scenario.
            Derive(b, "sens.bma.market.change", "Market risk change", row.BermudaMarketRiskChange, "{0}-{1}",
                [bmaMarket, bmaMarketBase],
                "Scenario market risk − Base market risk", "Change in the BSCR market risk against the Base scenario",
                ExplanationFormat.Amount, cells: ["BermudaMarketRiskChange"]);

            // Scenario ECR. The reference is kept because it is the denominator of the BMA ratio.
            string? bmaEcr = b.Input("sens.bma.ecr", "Capital requirement (ECR)", row.BermudaCapitalRequirement,
                ExplanationFormat.Amount, "Enhanced capital requirement under the scenario (a supplied ECR stays at its Base value)",
                Regulation.Bscr.Ecr, cells: ["BermudaCapitalRequirement"]);

            // The returned reference is dropped. No derivation below refers to the Base ECR,
            // because the Base ratio at the end of the branch is taken as a given input.
            b.Input("sens.bma.ecr.base", "Base-scenario capital requirement", row.BermudaBaseCapitalRequirement,
                ExplanationFormat.Amount, "Enhanced capital requirement of the Base scenario of the same sensitivity run",
                Regulation.Bscr.Ecr, cells: ["BermudaBaseCapitalRequirement"]);

            // Scenario eligible capital. It is the numerator of the BMA ratio.
            string? bmaCapital = b.Input("sens.bma.capital", "Eligible capital", row.BermudaEligibleCapital,
                ExplanationFormat.Amount,
                "Eligible capital under the scenario: the economic balance sheet's capital, or the supplied amount",
                Regulation.Bscr.Tiering, cells: ["BermudaEligibleCapital"]);

            // The return value is again unused, for the same reason as the Base ECR: the Base BMA
            // ratio is not derived from its parts here.
            b.Input("sens.bma.capital.base", "Base-scenario eligible capital", row.BermudaBaseEligibleCapital,
                ExplanationFormat.Amount, "Eligible capital of the Base scenario of the same sensitivity run",
                Regulation.Bscr.Tiering, cells: ["BermudaBaseEligibleCapital"]);

            // The label falls back to "BMA ratio" when the row's label is null, empty or
            // whitespace; otherwise the row's own label is used. The not-applicable branch always
            // uses the fixed label. The ratio is passed even when null, and the note then gives
            // the reason; there is no separate not-applicable call. For example, eligible capital
            // 300 and ECR 150 give 2.0.
            Derive(b, "sens.bma.ratio", string.IsNullOrWhiteSpace(row.BermudaRatioLabel) ? "BMA ratio" : row.BermudaRatioLabel,
                row.BermudaSolvencyRatio, "{0}/{1}", [bmaCapital, bmaEcr],
                "Eligible capital ÷ capital requirement", "BMA ratio under the scenario",
                ExplanationFormat.Ratio, Regulation.Bscr.Coverage, cells: ["BermudaSolvencyRatio"],
                note: row.BermudaSolvencyRatio is null
                    ? "No ratio: the eligible capital or the requirement is not available."
                    : "");

            // The Base BMA ratio goes in as an Input in Ratio format, so its entry has no formula
            // linking it to Base eligible capital or Base ECR.
            b.Input("sens.bma.ratio.base", "Base-scenario BMA ratio", row.BermudaBaseSolvencyRatio,
                ExplanationFormat.Ratio, "BMA ratio of the Base scenario of the same sensitivity run",
                Regulation.Bscr.Coverage, cells: ["BermudaBaseSolvencyRatio"]);
        }
        else
        {
            // Not-calculated Bermuda branch. Status, seven amounts and two ratios together match
            // the ten ids of the calculated branch.
            b.NotApplicable("sens.bma.status", "BSCR status", bmaGroupHead, ExplanationFormat.Text, cells: ["BermudaStatus"]);
            // The tuple array is written inline in the foreach. It holds the seven amount items,
            // and each is written with bmaGroupHead and the Amount format.
            foreach (var (id, label, source) in new[]
            {
                ("sens.bma.market", "BSCR market risk", "BermudaMarketRisk"),
                ("sens.bma.market.base", "Base-scenario BSCR market risk", "BermudaBaseMarketRisk"),
                ("sens.bma.market.change", "Market risk change", "BermudaMarketRiskChange"),
                ("sens.bma.ecr", "Capital requirement (ECR)", "BermudaCapitalRequirement"),
                ("sens.bma.ecr.base", "Base-scenario capital requirement", "BermudaBaseCapitalRequirement"),
                ("sens.bma.capital", "Eligible capital", "BermudaEligibleCapital"),
                ("sens.bma.capital.base", "Base-scenario eligible capital", "BermudaBaseEligibleCapital")
            })
            {
                b.NotApplicable(id, label, bmaGroupHead, ExplanationFormat.Amount, cells: [source]);
            }

            b.NotApplicable("sens.bma.ratio", "BMA ratio", bmaGroupHead, ExplanationFormat.Ratio, cells: ["BermudaSolvencyRatio"]);
            b.NotApplicable("sens.bma.ratio.base", "Base-scenario BMA ratio", bmaGroupHead, ExplanationFormat.Ratio, cells: ["BermudaBaseSolvencyRatio"]);
        }

        // ----- US NAIC RBC, at the scenario -------------------------------------------------------

        string naicGroupHead = SolvencyCalculationEngine.IsNaicRbcEnabled(ctx.Run)
            ? "Not calculated under this scenario: the RBC result is incomplete (see the US NAIC RBC results page)."
            : "Not calculated: US NAIC RBC was switched off for the sensitivity run.";

        // US RBC group. Its description names the NAIC_ columns and the NAIC tab as the inputs
        // that stay fixed, and it is chosen by NaicCalculated.
        b.Group(
            "US NAIC RBC under the scenario",
            row.NaicCalculated
                ? "RBC is recalculated on the scenario balance sheet. Statutory values entered in the NAIC_ columns and on the NAIC tab stay as entered; only values that default to market value or best estimate follow the scenario."
                : (SolvencyCalculationEngine.IsNaicRbcEnabled(ctx.Run)
                    ? "RBC has no result under this scenario."
                    : "US NAIC RBC is off."));

        // RBC has no status item in either branch, and its inputs pass no regulation reference.
        // The action level closes the block as text instead. Both branches emit the same nine ids.
        if (row.NaicCalculated)
        {
            // Scenario ACL RBC. It is the denominator of the RBC ratio and the first operand of
            // the ACL change.
            string? naicAcl = b.Input("sens.naic.acl", "Authorized control level RBC", row.NaicAuthorizedControlLevelRbc,
                ExplanationFormat.Amount, "Authorized control level RBC under the scenario",
                cells: ["NaicAuthorizedControlLevelRbc"]);

            string? naicAclBase = b.Input("sens.naic.acl.base", "Base-scenario authorized control level RBC", row.NaicBaseAuthorizedControlLevelRbc,
                ExplanationFormat.Amount, "Authorized control level RBC of the Base scenario of the same sensitivity run",
                cells: ["NaicBaseAuthorizedControlLevelRbc"]);

            // Scenario ACL RBC minus Base ACL RBC. For example, 110 against 100 gives 10.
            Derive(b, "sens.naic.acl.change", "ACL RBC change", row.NaicAuthorizedControlLevelRbcChange, "{0}-{1}",
                [naicAcl, naicAclBase],
                "Scenario ACL RBC − Base ACL RBC", "Change in the authorized control level RBC against the Base scenario",
                ExplanationFormat.Amount, cells: ["NaicAuthorizedControlLevelRbcChange"]);

            string? naicTac = b.Input("sens.naic.tac", "Total adjusted capital", row.NaicTotalAdjustedCapital,
                ExplanationFormat.Amount, "Total adjusted capital under the scenario",
                cells: ["NaicTotalAdjustedCapital"]);

            string? naicTacBase = b.Input("sens.naic.tac.base", "Base-scenario total adjusted capital", row.NaicBaseTotalAdjustedCapital,
                ExplanationFormat.Amount, "Total adjusted capital of the Base scenario of the same sensitivity run",
                cells: ["NaicBaseTotalAdjustedCapital"]);

            // Scenario TAC minus Base TAC. For example, 380 against 400 gives −20.
            Derive(b, "sens.naic.tac.change", "TAC change", row.NaicTotalAdjustedCapitalChange, "{0}-{1}",
                [naicTac, naicTacBase],
                "Scenario TAC − Base TAC", "Change in total adjusted capital against the Base scenario",
                ExplanationFormat.Amount, cells: ["NaicTotalAdjustedCapitalChange"]);

            // TAC over ACL RBC. For example, 400 / 100 = 4.0. A null ratio is passed through, and
            // the note then states that the ACL RBC is not positive.
            Derive(b, "sens.naic.ratio", "RBC ratio", row.NaicRbcRatio, "{0}/{1}",
                [naicTac, naicAcl],
                "Total adjusted capital ÷ authorized control level RBC", "RBC ratio under the scenario",
                ExplanationFormat.Ratio, cells: ["NaicRbcRatio"],
                note: row.NaicRbcRatio is null
                    ? "No ratio: the authorized control level RBC is not positive."
                    : "");

            // Built from the Base TAC and Base ACL references. A null Base ratio gets a short note
            // instead of a reason about positivity.
            Derive(b, "sens.naic.ratio.base", "Base-scenario RBC ratio", row.NaicBaseRbcRatio, "{0}/{1}",
                [naicTacBase, naicAclBase],
                "Base TAC ÷ Base ACL RBC", "RBC ratio of the Base scenario",
                ExplanationFormat.Ratio, cells: ["NaicBaseRbcRatio"],
                note: row.NaicBaseRbcRatio is null
                    ? "No ratio in the Base scenario."
                    : "");

            // The action level is plain text from the row. This Text call passes only the
            // description and cells, with no positional placeholders.
            b.Text("sens.naic.action", "Action level", row.NaicActionLevel, "RBC action level under the scenario",
                cells: ["NaicActionLevel"]);
        }
        else
        {
            // The six RBC amounts are marked not applicable in one loop. The two ratios and the
            // action level follow separately because of their formats.
            foreach (var (id, label, source) in new[]
            {
                ("sens.naic.acl", "Authorized control level RBC", "NaicAuthorizedControlLevelRbc"),
                ("sens.naic.acl.base", "Base-scenario authorized control level RBC", "NaicBaseAuthorizedControlLevelRbc"),
                ("sens.naic.acl.change", "ACL RBC change", "NaicAuthorizedControlLevelRbcChange"),
                ("sens.naic.tac", "Total adjusted capital", "NaicTotalAdjustedCapital"),
                ("sens.naic.tac.base", "Base-scenario total adjusted capital", "NaicBaseTotalAdjustedCapital"),
                ("sens.naic.tac.change", "TAC change", "NaicTotalAdjustedCapitalChange")
            })
            {
                b.NotApplicable(id, label, naicGroupHead, ExplanationFormat.Amount, cells: [source]);
            }

            b.NotApplicable("sens.naic.ratio", "RBC ratio", naicGroupHead, ExplanationFormat.Ratio, cells: ["NaicRbcRatio"]);
            b.NotApplicable("sens.naic.ratio.base", "Base-scenario RBC ratio", naicGroupHead, ExplanationFormat.Ratio, cells: ["NaicBaseRbcRatio"]);
            // The action level uses the Text format here, matching the Text call in the calculated
            // branch. This keeps the RBC id set the same in both branches.
            b.NotApplicable("sens.naic.action", "Action level", naicGroupHead, ExplanationFormat.Text, cells: ["NaicActionLevel"]);
        }

        // ----- Canada LICAT, at the scenario ------------------------------------------------------

        string licatGroupHead = SolvencyCalculationEngine.IsLicatEnabled(ctx.Run)
            ? "Not calculated under this scenario: the LICAT result is incomplete (see the Canada LICAT results page)."
            : "Not calculated: LICAT was switched off for the sensitivity run.";

        // LICAT group. The calculated description notes that its four interest-rate scenarios are
        // rerun on the scenario curve.
        b.Group(
            "Canada LICAT under the scenario",
            row.LicatCalculated
                ? "LICAT is recalculated on the scenario balance sheet, including its four interest rate scenarios on the scenario curve. LICAT tab capital items stay as entered."
                : (SolvencyCalculationEngine.IsLicatEnabled(ctx.Run)
                    ? "LICAT has no result under this scenario."
                    : "LICAT is off."));

        // The LICAT branch emits eleven ids in both branches: status, two amount trios, the two
        // Total Ratios and the two Core Ratios.
        if (row.LicatCalculated)
        {
            b.Text("sens.licat.status", "LICAT status", row.LicatStatus,
                "Calculation status of LICAT under the scenario",
                null, "", cells: ["LicatStatus"]);

            // Scenario Base Solvency Buffer. It is the denominator of the Total Ratio and the
            // first operand of the buffer change.
            string? licatBsb = b.Input("sens.licat.bsb", "Base Solvency Buffer", row.LicatBaseSolvencyBuffer,
                ExplanationFormat.Amount, "Base Solvency Buffer under the scenario",
                Regulation.Licat.BaseSolvencyBuffer, cells: ["LicatBaseSolvencyBuffer"]);

            string? licatBsbBase = b.Input("sens.licat.bsb.base", "Base-scenario Base Solvency Buffer", row.LicatBaseBaseSolvencyBuffer,
                ExplanationFormat.Amount, "Base Solvency Buffer of the Base scenario of the same sensitivity run",
                Regulation.Licat.BaseSolvencyBuffer, cells: ["LicatBaseBaseSolvencyBuffer"]);

            // Scenario buffer minus Base buffer. For example, 105 against 100 gives 5.
            Derive(b, "sens.licat.bsb.change", "Base Solvency Buffer change", row.LicatBaseSolvencyBufferChange, "{0}-{1}",
                [licatBsb, licatBsbBase],
                "Scenario buffer − Base buffer", "Change in the Base Solvency Buffer against the Base scenario",
                ExplanationFormat.Amount, cells: ["LicatBaseSolvencyBufferChange"]);

            // Capital resources are one figure from the row. The label spells out the sum of
            // Available Capital, Surplus Allowance and Eligible Deposits, but the parts are not
            // itemised in this block.
            string? licatCapital = b.Input("sens.licat.capital", "Capital resources (AC + SA + ED)", row.LicatCapitalResources,
                ExplanationFormat.Amount, "Available Capital + Surplus Allowance + Eligible Deposits under the scenario",
                Regulation.Licat.TotalRatio, cells: ["LicatCapitalResources"]);

            string? licatCapitalBase = b.Input("sens.licat.capital.base", "Base-scenario capital resources", row.LicatBaseCapitalResources,
                ExplanationFormat.Amount, "Capital resources of the Base scenario of the same sensitivity run",
                Regulation.Licat.TotalRatio, cells: ["LicatBaseCapitalResources"]);

            Derive(b, "sens.licat.capital.change", "Capital resources change", row.LicatCapitalResourcesChange, "{0}-{1}",
                [licatCapital, licatCapitalBase],
                "Scenario capital resources − Base capital resources", "Change in capital resources against the Base scenario",
                ExplanationFormat.Amount, cells: ["LicatCapitalResourcesChange"]);

            // Capital resources over the Base Solvency Buffer. For example, 130 / 100 = 1.3. A
            // null ratio carries the note that the buffer is not positive.
            Derive(b, "sens.licat.total", "Total Ratio", row.LicatTotalRatio, "{0}/{1}",
                [licatCapital, licatBsb],
                "Capital resources ÷ Base Solvency Buffer", "Total Ratio under the scenario",
                ExplanationFormat.Ratio, Regulation.Licat.TotalRatio, cells: ["LicatTotalRatio"],
                note: row.LicatTotalRatio is null
                    ? "No ratio: the Base Solvency Buffer is not positive."
                    : "");

            // Base Total Ratio, built from the two Base references. For example, 140 / 100 = 1.4.
            Derive(b, "sens.licat.total.base", "Base-scenario Total Ratio", row.LicatBaseTotalRatio, "{0}/{1}",
                [licatCapitalBase, licatBsbBase],
                "Base capital resources ÷ Base buffer", "Total Ratio of the Base scenario",
                ExplanationFormat.Ratio, Regulation.Licat.TotalRatio, cells: ["LicatBaseTotalRatio"],
                note: row.LicatBaseTotalRatio is null
                    ? "No ratio in the Base scenario."
                    : "");

            // The Core Ratio is an Input, not a derivation. Its numerator (Tier 1 plus 70% of
            // Surplus Allowance and Eligible Deposits) has no item in this block to point to. A
            // null becomes not applicable, and that call passes no regulation reference.
            if (row.LicatCoreRatio is double licatCore)
            {
                b.Input("sens.licat.core", "Core Ratio", licatCore, ExplanationFormat.Ratio,
                    "(Tier 1 + 70% of the Surplus Allowance and Eligible Deposits) ÷ Base Solvency Buffer under the scenario",
                    Regulation.Licat.CoreRatio, cells: ["LicatCoreRatio"]);
            }
            else
            {
                b.NotApplicable("sens.licat.core", "Core Ratio", "No ratio: the Base Solvency Buffer is not positive.",
                    ExplanationFormat.Ratio, cells: ["LicatCoreRatio"]);
            }

            // The Base Core Ratio follows the same input-or-not-applicable rule, checked apart
            // from the scenario value.
            if (row.LicatBaseCoreRatio is double licatBaseCore)
            {
                b.Input("sens.licat.core.base", "Base-scenario Core Ratio", licatBaseCore, ExplanationFormat.Ratio,
                    "Core Ratio of the Base scenario of the same sensitivity run", Regulation.Licat.CoreRatio,
                    cells: ["LicatBaseCoreRatio"]);
            }
            else
            {
                b.NotApplicable("sens.licat.core.base", "Base-scenario Core Ratio", "No ratio in the Base scenario.",
                    ExplanationFormat.Ratio, cells: ["LicatBaseCoreRatio"]);
            }
        }
        else
        {
            // Not-calculated LICAT branch. The status is written on its own, then two loops handle
            // the six amounts and the four ratios.
            b.NotApplicable("sens.licat.status", "LICAT status", licatGroupHead, ExplanationFormat.Text, cells: ["LicatStatus"]);
            foreach (var (id, label, source) in new[]
            {
                ("sens.licat.bsb", "Base Solvency Buffer", "LicatBaseSolvencyBuffer"),
                ("sens.licat.bsb.base", "Base-scenario Base Solvency Buffer", "LicatBaseBaseSolvencyBuffer"),
                ("sens.licat.bsb.change", "Base Solvency Buffer change", "LicatBaseSolvencyBufferChange"),
                ("sens.licat.capital", "Capital resources (AC + SA + ED)", "LicatCapitalResources"),
                ("sens.licat.capital.base", "Base-scenario capital resources", "LicatBaseCapitalResources"),
                ("sens.licat.capital.change", "Capital resources change", "LicatCapitalResourcesChange")
            })
            {
                b.NotApplicable(id, label, licatGroupHead, ExplanationFormat.Amount, cells: [source]);
            }

            // The ratios get their own loop so they are written in the Ratio format. That covers
            // both Total Ratios and both Core Ratios.
            foreach (var (id, label, source) in new[]
            {
                ("sens.licat.total", "Total Ratio", "LicatTotalRatio"),
                ("sens.licat.total.base", "Base-scenario Total Ratio", "LicatBaseTotalRatio"),
                ("sens.licat.core", "Core Ratio", "LicatCoreRatio"),
                ("sens.licat.core.base", "Base-scenario Core Ratio", "LicatBaseCoreRatio")
            })
            {
                b.NotApplicable(id, label, licatGroupHead, ExplanationFormat.Ratio, cells: [source]);
            }
        }

        // ----- Canada MCT, at the scenario --------------------------------------------------------

        string mctGroupHead = SolvencyCalculationEngine.IsMctEnabled(ctx.Run)
            ? "Not calculated under this scenario: the MCT result is incomplete (see the Canada MCT results page)."
            : "Not calculated: the MCT was switched off for the sensitivity run.";

        // MCT group. The calculated description says the interest-rate shock is applied on the
        // scenario curve.
        b.Group(
            "Canada MCT under the scenario",
            row.MctCalculated
                ? "The MCT is recalculated on the scenario balance sheet, including its interest rate shock on the scenario curve. MCT tab capital items and MCT_ amounts stay as entered."
                : (SolvencyCalculationEngine.IsMctEnabled(ctx.Run)
                    ? "The MCT has no result under this scenario."
                    : "The MCT is off."));

        // Nine ids in both branches: status, the MCR trio, the capital-available trio and two
        // ratios.
        if (row.MctCalculated)
        {
            b.Text("sens.mct.status", "MCT status", row.MctStatus,
                "Calculation status of the MCT under the scenario",
                null, "", cells: ["MctStatus"]);

            string? mctMcr = b.Input("sens.mct.mcr", "Minimum capital required", row.MctMinimumCapitalRequired,
                ExplanationFormat.Amount, "Minimum capital required under the scenario",
                Regulation.Mct.MinimumCapitalRequired, cells: ["MctMinimumCapitalRequired"]);

            string? mctMcrBase = b.Input("sens.mct.mcr.base", "Base-scenario minimum capital required", row.MctBaseMinimumCapitalRequired,
                ExplanationFormat.Amount, "Minimum capital required of the Base scenario of the same sensitivity run",
                Regulation.Mct.MinimumCapitalRequired, cells: ["MctBaseMinimumCapitalRequired"]);

            // Scenario MCR minus Base MCR. For example, 52 against 50 gives 2.
            Derive(b, "sens.mct.mcr.change", "Minimum capital required change", row.MctMinimumCapitalRequiredChange, "{0}-{1}",
                [mctMcr, mctMcrBase],
                "Scenario MCR − Base MCR", "Change in the minimum capital required against the Base scenario",
                ExplanationFormat.Amount, cells: ["MctMinimumCapitalRequiredChange"]);

            string? mctCapital = b.Input("sens.mct.capital", "Capital available", row.MctCapitalAvailable,
                ExplanationFormat.Amount, "Capital available under the scenario",
                Regulation.Mct.CapitalAvailable, cells: ["MctCapitalAvailable"]);

            string? mctCapitalBase = b.Input("sens.mct.capital.base", "Base-scenario capital available", row.MctBaseCapitalAvailable,
                ExplanationFormat.Amount, "Capital available of the Base scenario of the same sensitivity run",
                Regulation.Mct.CapitalAvailable, cells: ["MctBaseCapitalAvailable"]);

            Derive(b, "sens.mct.capital.change", "Capital available change", row.MctCapitalAvailableChange, "{0}-{1}",
                [mctCapital, mctCapitalBase],
                "Scenario capital available − Base capital available", "Change in capital available against the Base scenario",
                ExplanationFormat.Amount, cells: ["MctCapitalAvailableChange"]);

            // Capital available over MCR. For example, 250 / 100 = 2.5. A null ratio is passed
            // with the note that the MCR is not positive.
            Derive(b, "sens.mct.ratio", "MCT ratio", row.MctRatio, "{0}/{1}",
                [mctCapital, mctMcr],
                "Capital available ÷ minimum capital required", "MCT ratio under the scenario",
                ExplanationFormat.Ratio, Regulation.Mct.Ratio, cells: ["MctRatio"],
                note: row.MctRatio is null
                    ? "No ratio: the minimum capital required is not positive."
                    : "");

            // Base MCT ratio from the Base references. It gets a short note when the row has no
            // Base value.
            Derive(b, "sens.mct.ratio.base", "Base-scenario MCT ratio", row.MctBaseRatio, "{0}/{1}",
                [mctCapitalBase, mctMcrBase],
                "Base capital available ÷ Base MCR", "MCT ratio of the Base scenario",
                ExplanationFormat.Ratio, Regulation.Mct.Ratio, cells: ["MctBaseRatio"],
                note: row.MctBaseRatio is null
                    ? "No ratio in the Base scenario."
                    : "");
        }
        else
        {
            // Not-calculated MCT items share mctGroupHead. The six amounts go through one loop,
            // and the ratios are written after it.
            b.NotApplicable("sens.mct.status", "MCT status", mctGroupHead, ExplanationFormat.Text, cells: ["MctStatus"]);
            foreach (var (id, label, source) in new[]
            {
                ("sens.mct.mcr", "Minimum capital required", "MctMinimumCapitalRequired"),
                ("sens.mct.mcr.base", "Base-scenario minimum capital required", "MctBaseMinimumCapitalRequired"),
                ("sens.mct.mcr.change", "Minimum capital required change", "MctMinimumCapitalRequiredChange"),
                ("sens.mct.capital", "Capital available", "MctCapitalAvailable"),
                ("sens.mct.capital.base", "Base-scenario capital available", "MctBaseCapitalAvailable"),
                ("sens.mct.capital.change", "Capital available change", "MctCapitalAvailableChange")
            })
            {
                b.NotApplicable(id, label, mctGroupHead, ExplanationFormat.Amount, cells: [source]);
            }

            b.NotApplicable("sens.mct.ratio", "MCT ratio", mctGroupHead, ExplanationFormat.Ratio, cells: ["MctRatio"]);
            b.NotApplicable("sens.mct.ratio.base", "Base-scenario MCT ratio", mctGroupHead, ExplanationFormat.Ratio, cells: ["MctBaseRatio"]);
        }

        // ----- China C-ROSS, at the scenario ------------------------------------------------------

        string crossGroupHead = SolvencyCalculationEngine.IsCrossEnabled(ctx.Run)
            ? "Not calculated under this scenario: the C-ROSS result is incomplete (see the China C-ROSS results page)."
            : "Not calculated: C-ROSS was switched off for the sensitivity run.";

        // C-ROSS group. The calculated description covers the interest-rate risk on the scenario
        // curves and names the CROSS tab items that stay fixed.
        b.Group(
            "China C-ROSS under the scenario",
            row.CrossCalculated
                ? "C-ROSS is recalculated on the scenario balance sheet, including the interest rate risk on the scenario curves. CROSS tab capital items and CROSS_ amounts stay as entered."
                : (SolvencyCalculationEngine.IsCrossEnabled(ctx.Run)
                    ? "C-ROSS has no result under this scenario."
                    : "C-ROSS is off."));

        // C-ROSS emits thirteen ids in both branches. Two extra amount items for core capital feed
        // a second pair of ratios.
        if (row.CrossCalculated)
        {
            b.Text("sens.cross.status", "C-ROSS status", row.CrossStatus,
                "Calculation status of C-ROSS under the scenario",
                null, "", cells: ["CrossStatus"]);

            // Scenario minimum capital. It is the shared denominator of both the core and the
            // comprehensive solvency ratios.
            string? crossMc = b.Input("sens.cross.mc", "Minimum capital", row.CrossMinimumCapital,
                ExplanationFormat.Amount, "Minimum capital under the scenario",
                Regulation.Cross.MinimumCapital, cells: ["CrossMinimumCapital"]);

            string? crossMcBase = b.Input("sens.cross.mc.base", "Base-scenario minimum capital", row.CrossBaseMinimumCapital,
                ExplanationFormat.Amount, "Minimum capital of the Base scenario of the same sensitivity run",
                Regulation.Cross.MinimumCapital, cells: ["CrossBaseMinimumCapital"]);

            Derive(b, "sens.cross.mc.change", "Minimum capital change", row.CrossMinimumCapitalChange, "{0}-{1}",
                [crossMc, crossMcBase],
                "Scenario minimum capital − Base minimum capital", "Change in the minimum capital against the Base scenario",
                ExplanationFormat.Amount, cells: ["CrossMinimumCapitalChange"]);

            // Scenario actual capital. It is the numerator of the comprehensive ratio.
            string? crossCapital = b.Input("sens.cross.capital", "Actual capital", row.CrossActualCapital,
                ExplanationFormat.Amount, "Actual capital under the scenario",
                Regulation.Cross.ActualCapital, cells: ["CrossActualCapital"]);

            string? crossCapitalBase = b.Input("sens.cross.capital.base", "Base-scenario actual capital", row.CrossBaseActualCapital,
                ExplanationFormat.Amount, "Actual capital of the Base scenario of the same sensitivity run",
                Regulation.Cross.ActualCapital, cells: ["CrossBaseActualCapital"]);

            Derive(b, "sens.cross.capital.change", "Actual capital change", row.CrossActualCapitalChange, "{0}-{1}",
                [crossCapital, crossCapitalBase],
                "Scenario actual capital − Base actual capital", "Change in actual capital against the Base scenario",
                ExplanationFormat.Amount, cells: ["CrossActualCapitalChange"]);

            // Core capital is kept only as an operand for the core ratio. Unlike actual capital,
            // it has no change item.
            string? crossCore = b.Input("sens.cross.core.capital", "Core capital", row.CrossCoreCapital,
                ExplanationFormat.Amount, "Core capital under the scenario",
                Regulation.Cross.ActualCapital, cells: ["CrossCoreCapital"]);

            string? crossCoreBase = b.Input("sens.cross.core.capital.base", "Base-scenario core capital", row.CrossBaseCoreCapital,
                ExplanationFormat.Amount, "Core capital of the Base scenario of the same sensitivity run",
                Regulation.Cross.ActualCapital, cells: ["CrossBaseCoreCapital"]);

            // Core capital over minimum capital. For example, 120 / 100 = 1.2. It uses the same
            // denominator reference as the comprehensive ratio.
            Derive(b, "sens.cross.core", "Core solvency ratio", row.CrossCoreRatio, "{0}/{1}",
                [crossCore, crossMc],
                "Core capital ÷ minimum capital", "Core solvency ratio under the scenario",
                ExplanationFormat.Ratio, Regulation.Cross.Ratios, cells: ["CrossCoreRatio"],
                note: row.CrossCoreRatio is null
                    ? "No ratio: the minimum capital is not positive."
                    : "");

            Derive(b, "sens.cross.core.base", "Base-scenario core solvency ratio", row.CrossBaseCoreRatio, "{0}/{1}",
                [crossCoreBase, crossMcBase],
                "Base core capital ÷ Base minimum capital", "Core solvency ratio of the Base scenario",
                ExplanationFormat.Ratio, Regulation.Cross.Ratios, cells: ["CrossBaseCoreRatio"],
                note: row.CrossBaseCoreRatio is null
                    ? "No ratio in the Base scenario."
                    : "");

            // Actual capital over minimum capital. For example, 180 / 100 = 1.8. With the core
            // example above, both ratios move together when the minimum capital changes.
            Derive(b, "sens.cross.comp", "Comprehensive solvency ratio", row.CrossComprehensiveRatio, "{0}/{1}",
                [crossCapital, crossMc],
                "Actual capital ÷ minimum capital", "Comprehensive solvency ratio under the scenario",
                ExplanationFormat.Ratio, Regulation.Cross.Ratios, cells: ["CrossComprehensiveRatio"],
                note: row.CrossComprehensiveRatio is null
                    ? "No ratio: the minimum capital is not positive."
                    : "");

            // The Base comprehensive ratio pairs the Base actual-capital and Base minimum-capital
            // references, and gets a short note when it is null.
            Derive(b, "sens.cross.comp.base", "Base-scenario comprehensive solvency ratio", row.CrossBaseComprehensiveRatio,
                "{0}/{1}", [crossCapitalBase, crossMcBase],
                "Base actual capital ÷ Base minimum capital", "Comprehensive solvency ratio of the Base scenario",
                ExplanationFormat.Ratio, Regulation.Cross.Ratios, cells: ["CrossBaseComprehensiveRatio"],
                note: row.CrossBaseComprehensiveRatio is null
                    ? "No ratio in the Base scenario."
                    : "");
        }
        else
        {
            b.NotApplicable("sens.cross.status", "C-ROSS status", crossGroupHead, ExplanationFormat.Text, cells: ["CrossStatus"]);
            // Eight amounts, including the two core-capital items, are marked not applicable in
            // one loop.
            foreach (var (id, label, source) in new[]
            {
                ("sens.cross.mc", "Minimum capital", "CrossMinimumCapital"),
                ("sens.cross.mc.base", "Base-scenario minimum capital", "CrossBaseMinimumCapital"),
                ("sens.cross.mc.change", "Minimum capital change", "CrossMinimumCapitalChange"),
                ("sens.cross.capital", "Actual capital", "CrossActualCapital"),
                ("sens.cross.capital.base", "Base-scenario actual capital", "CrossBaseActualCapital"),
                ("sens.cross.capital.change", "Actual capital change", "CrossActualCapitalChange"),
                ("sens.cross.core.capital", "Core capital", "CrossCoreCapital"),
                ("sens.cross.core.capital.base", "Base-scenario core capital", "CrossBaseCoreCapital")
            })
            {
                b.NotApplicable(id, label, crossGroupHead, ExplanationFormat.Amount, cells: [source]);
            }

            // The four solvency ratios are marked not applicable in the Ratio format, matching the
            // four derived ratios of the calculated branch.
            foreach (var (id, label, source) in new[]
            {
                ("sens.cross.core", "Core solvency ratio", "CrossCoreRatio"),
                ("sens.cross.core.base", "Base-scenario core solvency ratio", "CrossBaseCoreRatio"),
                ("sens.cross.comp", "Comprehensive solvency ratio", "CrossComprehensiveRatio"),
                ("sens.cross.comp.base", "Base-scenario comprehensive solvency ratio", "CrossBaseComprehensiveRatio")
            })
            {
                b.NotApplicable(id, label, crossGroupHead, ExplanationFormat.Ratio, cells: [source]);
            }
        }

        // ----- Australia LAGIC, at the scenario ---------------------------------------------------

        string lagicGroupHead = SolvencyCalculationEngine.IsLagicEnabled(ctx.Run)
            ? "Not calculated under this scenario: the LAGIC result is incomplete (see the Australia LAGIC results page)."
            : "Not calculated: LAGIC was switched off for the sensitivity run.";

        // LAGIC group. The calculated description covers the real interest-rate and inflation
        // stresses on the scenario curves.
        b.Group(
            "Australia LAGIC under the scenario",
            row.LagicCalculated
                ? "LAGIC is recalculated on the scenario balance sheet, including the real interest rate and inflation stresses on the scenario curves. LAGIC tab items and LAGIC_ amounts stay as entered."
                : (SolvencyCalculationEngine.IsLagicEnabled(ctx.Run)
                    ? "LAGIC has no result under this scenario."
                    : "LAGIC is off."));

        // Thirteen ids in both branches: status, the PCA trio, the capital-base trio, the two CET1
        // amounts and four coverages.
        if (row.LagicCalculated)
        {
            b.Text("sens.lagic.status", "LAGIC status", row.LagicStatus,
                "Calculation status of LAGIC under the scenario",
                null, "", cells: ["LagicStatus"]);

            string? lagicPca = b.Input("sens.lagic.pca", "Prescribed capital amount (PCA)", row.LagicPca,
                ExplanationFormat.Amount, "PCA under the scenario",
                Regulation.Lagic.Pca, cells: ["LagicPca"]);

            string? lagicPcaBase = b.Input("sens.lagic.pca.base", "Base-scenario PCA", row.LagicBasePca,
                ExplanationFormat.Amount, "PCA of the Base scenario of the same sensitivity run",
                Regulation.Lagic.Pca, cells: ["LagicBasePca"]);

            // Scenario PCA minus Base PCA. For example, 105 against 100 gives 5.
            Derive(b, "sens.lagic.pca.change", "PCA change", row.LagicPcaChange, "{0}-{1}",
                [lagicPca, lagicPcaBase],
                "Scenario PCA − Base PCA", "Change in the PCA against the Base scenario",
                ExplanationFormat.Amount, cells: ["LagicPcaChange"]);

            string? lagicCapital = b.Input("sens.lagic.capital", "Capital base", row.LagicCapitalBase,
                ExplanationFormat.Amount, "Capital base (CET1 + AT1 + Tier 2) under the scenario",
                Regulation.Lagic.CapitalBase, cells: ["LagicCapitalBase"]);

            string? lagicCapitalBase = b.Input("sens.lagic.capital.base", "Base-scenario capital base", row.LagicBaseCapitalBase,
                ExplanationFormat.Amount, "Capital base of the Base scenario of the same sensitivity run",
                Regulation.Lagic.CapitalBase, cells: ["LagicBaseCapitalBase"]);

            Derive(b, "sens.lagic.capital.change", "Capital base change", row.LagicCapitalBaseChange, "{0}-{1}",
                [lagicCapital, lagicCapitalBase],
                "Scenario capital base − Base capital base", "Change in the capital base against the Base scenario",
                ExplanationFormat.Amount, cells: ["LagicCapitalBaseChange"]);

            // Scenario CET1. It is the numerator of the CET1 coverage and has no change item of
            // its own.
            string? lagicCet1 = b.Input("sens.lagic.cet1", "Common Equity Tier 1", row.LagicCet1,
                ExplanationFormat.Amount, "Common Equity Tier 1 under the scenario",
                Regulation.Lagic.CapitalBase, cells: ["LagicCet1"]);

            string? lagicCet1Base = b.Input("sens.lagic.cet1.base", "Base-scenario Common Equity Tier 1", row.LagicBaseCet1,
                ExplanationFormat.Amount, "Common Equity Tier 1 of the Base scenario of the same sensitivity run",
                Regulation.Lagic.CapitalBase, cells: ["LagicBaseCet1"]);

            // Capital base over PCA. For example, 150 / 100 = 1.5. A null coverage carries the
            // note that the PCA is not positive.
            Derive(b, "sens.lagic.coverage", "PCA coverage", row.LagicCoverage, "{0}/{1}",
                [lagicCapital, lagicPca],
                "Capital base ÷ PCA", "PCA coverage under the scenario",
                ExplanationFormat.Ratio, Regulation.Lagic.Coverage, cells: ["LagicCoverage"],
                note: row.LagicCoverage is null
                    ? "No ratio: the PCA is not positive."
                    : "");

            Derive(b, "sens.lagic.coverage.base", "Base-scenario PCA coverage", row.LagicBaseCoverage, "{0}/{1}",
                [lagicCapitalBase, lagicPcaBase],
                "Base capital base ÷ Base PCA", "PCA coverage of the Base scenario",
                ExplanationFormat.Ratio, Regulation.Lagic.Coverage, cells: ["LagicBaseCoverage"],
                note: row.LagicBaseCoverage is null
                    ? "No ratio in the Base scenario."
                    : "");

            // CET1 over the same scenario PCA. For example, 120 / 100 = 1.2. The coverage and the
            // CET1 coverage share their denominator reference.
            Derive(b, "sens.lagic.cet1.coverage", "CET1 coverage", row.LagicCet1Coverage, "{0}/{1}",
                [lagicCet1, lagicPca],
                "Common Equity Tier 1 ÷ PCA", "CET1 coverage under the scenario",
                ExplanationFormat.Ratio, Regulation.Lagic.Coverage, cells: ["LagicCet1Coverage"],
                note: row.LagicCet1Coverage is null
                    ? "No ratio: the PCA is not positive."
                    : "");

            // Base CET1 coverage from the Base CET1 and Base PCA references.
            Derive(b, "sens.lagic.cet1.coverage.base", "Base-scenario CET1 coverage", row.LagicBaseCet1Coverage, "{0}/{1}",
                [lagicCet1Base, lagicPcaBase],
                "Base CET1 ÷ Base PCA", "CET1 coverage of the Base scenario",
                ExplanationFormat.Ratio, Regulation.Lagic.Coverage, cells: ["LagicBaseCet1Coverage"],
                note: row.LagicBaseCet1Coverage is null
                    ? "No ratio in the Base scenario."
                    : "");
        }
        else
        {
            // The not-calculated LAGIC status is written first, then eight amounts and four
            // coverages in two loops.
            b.NotApplicable("sens.lagic.status", "LAGIC status", lagicGroupHead, ExplanationFormat.Text, cells: ["LagicStatus"]);
            foreach (var (id, label, source) in new[]
            {
                ("sens.lagic.pca", "Prescribed capital amount (PCA)", "LagicPca"),
                ("sens.lagic.pca.base", "Base-scenario PCA", "LagicBasePca"),
                ("sens.lagic.pca.change", "PCA change", "LagicPcaChange"),
                ("sens.lagic.capital", "Capital base", "LagicCapitalBase"),
                ("sens.lagic.capital.base", "Base-scenario capital base", "LagicBaseCapitalBase"),
                ("sens.lagic.capital.change", "Capital base change", "LagicCapitalBaseChange"),
                ("sens.lagic.cet1", "Common Equity Tier 1", "LagicCet1"),
                ("sens.lagic.cet1.base", "Base-scenario Common Equity Tier 1", "LagicBaseCet1")
            })
            {
                b.NotApplicable(id, label, lagicGroupHead, ExplanationFormat.Amount, cells: [source]);
            }

            foreach (var (id, label, source) in new[]
            {
                ("sens.lagic.coverage", "PCA coverage", "LagicCoverage"),
                ("sens.lagic.coverage.base", "Base-scenario PCA coverage", "LagicBaseCoverage"),
                ("sens.lagic.cet1.coverage", "CET1 coverage", "LagicCet1Coverage"),
                ("sens.lagic.cet1.coverage.base", "Base-scenario CET1 coverage", "LagicBaseCet1Coverage")
            })
            {
                b.NotApplicable(id, label, lagicGroupHead, ExplanationFormat.Ratio, cells: [source]);
            }
        }

        // ----- Hong Kong RBC, at the scenario -----------------------------------------------------

        string hkRbcGroupHead = SolvencyCalculationEngine.IsHkRbcEnabled(ctx.Run)
            ? "Not calculated under this scenario: the HK RBC result is incomplete (see the Hong Kong RBC results page)."
            : "Not calculated: Hong Kong RBC was switched off for the sensitivity run.";

        // Hong Kong RBC group. It is chosen by HkRbcCalculated and the HK switch.
        b.Group(
            "Hong Kong RBC under the scenario",
            row.HkRbcCalculated
                ? "HK RBC is recalculated on the scenario balance sheet, including the interest rate risk on the scenario curves. HKRBC tab items and HKRBC_ amounts stay as entered."
                : (SolvencyCalculationEngine.IsHkRbcEnabled(ctx.Run)
                    ? "HK RBC has no result under this scenario."
                    : "HK RBC is off."));

        // Eleven ids in both branches. The MCA pair counts among the amounts and is marked not
        // applicable in the Amount loop.
        if (row.HkRbcCalculated)
        {
            b.Text("sens.hkrbc.status", "HK RBC status", row.HkRbcStatus,
                "Calculation status of HK RBC under the scenario",
                null, "", cells: ["HkRbcStatus"]);

            string? hkPca = b.Input("sens.hkrbc.pca", "Prescribed capital amount (PCA)", row.HkRbcPca,
                ExplanationFormat.Amount, "PCA under the scenario",
                Regulation.HkRbc.Pca, cells: ["HkRbcPca"]);

            string? hkPcaBase = b.Input("sens.hkrbc.pca.base", "Base-scenario PCA", row.HkRbcBasePca,
                ExplanationFormat.Amount, "PCA of the Base scenario of the same sensitivity run",
                Regulation.HkRbc.Pca, cells: ["HkRbcBasePca"]);

            Derive(b, "sens.hkrbc.pca.change", "PCA change", row.HkRbcPcaChange, "{0}-{1}",
                [hkPca, hkPcaBase],
                "Scenario PCA − Base PCA", "Change in the PCA against the Base scenario",
                ExplanationFormat.Amount, cells: ["HkRbcPcaChange"]);

            // Scenario capital base. The description lists its three tiers, but they are not
            // itemised here.
            string? hkCapital = b.Input("sens.hkrbc.capital", "Capital base", row.HkRbcCapitalBase,
                ExplanationFormat.Amount, "Capital base (Unlimited Tier 1 + Limited Tier 1 + Tier 2) under the scenario",
                Regulation.HkRbc.CapitalBase, cells: ["HkRbcCapitalBase"]);

            string? hkCapitalBase = b.Input("sens.hkrbc.capital.base", "Base-scenario capital base", row.HkRbcBaseCapitalBase,
                ExplanationFormat.Amount, "Capital base of the Base scenario of the same sensitivity run",
                Regulation.HkRbc.CapitalBase, cells: ["HkRbcBaseCapitalBase"]);

            Derive(b, "sens.hkrbc.capital.change", "Capital base change", row.HkRbcCapitalBaseChange, "{0}-{1}",
                [hkCapital, hkCapitalBase],
                "Scenario capital base − Base capital base", "Change in the capital base against the Base scenario",
                ExplanationFormat.Amount, cells: ["HkRbcCapitalBaseChange"]);

            // The formula multiplies the scenario PCA reference by 0.5. For example, a PCA of 200
            // gives an MCA of 100. The value shown is still row.HkRbcMca. This call attaches no
            // note for a null value, unlike the Base MCA that follows.
            Derive(b, "sens.hkrbc.mca", "Minimum capital amount (MCA)", row.HkRbcMca, "0.5*{0}",
                [hkPca],
                "50% of the PCA (r.5(3))", "MCA under the scenario: 50% of the PCA before any transitional reduction (r.88)",
                ExplanationFormat.Amount, Regulation.HkRbc.Mca, cells: ["HkRbcMca"]);

            // The Base MCA uses the Base PCA reference. It gets a note when the row has no Base
            // MCA.
            Derive(b, "sens.hkrbc.mca.base", "Base-scenario MCA", row.HkRbcBaseMca, "0.5*{0}",
                [hkPcaBase],
                "50% of the Base PCA (r.5(3))", "MCA of the Base scenario: 50% of the PCA before any transitional reduction (r.88)",
                ExplanationFormat.Amount, Regulation.HkRbc.Mca, cells: ["HkRbcBaseMca"],
                note: row.HkRbcBaseMca is null ? "No Base-scenario result." : "");

            // Capital base over PCA. For example, 180 / 120 = 1.5.
            Derive(b, "sens.hkrbc.ratio", "Solvency ratio", row.HkRbcSolvencyRatio, "{0}/{1}",
                [hkCapital, hkPca],
                "Capital base ÷ PCA", "Solvency ratio under the scenario",
                ExplanationFormat.Ratio, Regulation.HkRbc.Ratio, cells: ["HkRbcSolvencyRatio"],
                note: row.HkRbcSolvencyRatio is null
                    ? "No ratio: the PCA is not positive."
                    : "");

            Derive(b, "sens.hkrbc.ratio.base", "Base-scenario solvency ratio", row.HkRbcBaseSolvencyRatio, "{0}/{1}",
                [hkCapitalBase, hkPcaBase],
                "Base capital base ÷ Base PCA", "Solvency ratio of the Base scenario",
                ExplanationFormat.Ratio, Regulation.HkRbc.Ratio, cells: ["HkRbcBaseSolvencyRatio"],
                note: row.HkRbcBaseSolvencyRatio is null
                    ? "No ratio in the Base scenario."
                    : "");
        }
        else
        {
            b.NotApplicable("sens.hkrbc.status", "HK RBC status", hkRbcGroupHead, ExplanationFormat.Text, cells: ["HkRbcStatus"]);
            // Eight HK amounts, including both MCAs, are marked not applicable with
            // hkRbcGroupHead. The two ratios follow in their own loop.
            foreach (var (id, label, source) in new[]
            {
                ("sens.hkrbc.pca", "Prescribed capital amount (PCA)", "HkRbcPca"),
                ("sens.hkrbc.pca.base", "Base-scenario PCA", "HkRbcBasePca"),
                ("sens.hkrbc.pca.change", "PCA change", "HkRbcPcaChange"),
                ("sens.hkrbc.capital", "Capital base", "HkRbcCapitalBase"),
                ("sens.hkrbc.capital.base", "Base-scenario capital base", "HkRbcBaseCapitalBase"),
                ("sens.hkrbc.capital.change", "Capital base change", "HkRbcCapitalBaseChange"),
                ("sens.hkrbc.mca", "Minimum capital amount (MCA)", "HkRbcMca"),
                ("sens.hkrbc.mca.base", "Base-scenario MCA", "HkRbcBaseMca")
            })
            {
                b.NotApplicable(id, label, hkRbcGroupHead, ExplanationFormat.Amount, cells: [source]);
            }

            foreach (var (id, label, source) in new[]
            {
                ("sens.hkrbc.ratio", "Solvency ratio", "HkRbcSolvencyRatio"),
                ("sens.hkrbc.ratio.base", "Base-scenario solvency ratio", "HkRbcBaseSolvencyRatio")
            })
            {
                b.NotApplicable(id, label, hkRbcGroupHead, ExplanationFormat.Ratio, cells: [source]);
            }
        }

        // ----- Singapore RBC 2, at the scenario ---------------------------------------------------

        string sgRbcGroupHead = SolvencyCalculationEngine.IsSgRbcEnabled(ctx.Run)
            ? "Not calculated under this scenario: the SG RBC 2 result is incomplete (see the Singapore RBC 2 results page)."
            : "Not calculated: Singapore RBC 2 was switched off for the sensitivity run.";

        // Singapore RBC 2 group. Its calculated description covers the interest-rate mismatch risk
        // on the scenario curves.
        b.Group(
            "Singapore RBC 2 under the scenario",
            row.SgRbcCalculated
                ? "SG RBC 2 is recalculated on the scenario balance sheet, including the interest rate mismatch risk on the scenario curves. SGRBC tab items and SGRBC_ amounts stay as entered."
                : (SolvencyCalculationEngine.IsSgRbcEnabled(ctx.Run)
                    ? "SG RBC 2 has no result under this scenario."
                    : "SG RBC 2 is off."));

        // Eleven ids in both branches: status, the TRR trio, the financial-resources trio, the MCR
        // pair and the two CARs.
        if (row.SgRbcCalculated)
        {
            b.Text("sens.sgrbc.status", "SG RBC 2 status", row.SgRbcStatus,
                "Calculation status of SG RBC 2 under the scenario",
                null, "", cells: ["SgRbcStatus"]);

            // Scenario TRR. It is used as the CAR denominator, the MCR operand and the first term
            // of the TRR change.
            string? sgTrr = b.Input("sens.sgrbc.trr", "Total risk requirement (TRR)", row.SgRbcTrr,
                ExplanationFormat.Amount, "TRR (the prescribed capital requirement) under the scenario",
                Regulation.SgRbc.Trr, cells: ["SgRbcTrr"]);

            string? sgTrrBase = b.Input("sens.sgrbc.trr.base", "Base-scenario TRR", row.SgRbcBaseTrr,
                ExplanationFormat.Amount, "TRR of the Base scenario of the same sensitivity run",
                Regulation.SgRbc.Trr, cells: ["SgRbcBaseTrr"]);

            Derive(b, "sens.sgrbc.trr.change", "TRR change", row.SgRbcTrrChange, "{0}-{1}",
                [sgTrr, sgTrrBase],
                "Scenario TRR − Base TRR", "Change in the TRR against the Base scenario",
                ExplanationFormat.Amount, cells: ["SgRbcTrrChange"]);

            // Scenario financial resources. This is the CAR numerator.
            string? sgFr = b.Input("sens.sgrbc.fr", "Financial resources", row.SgRbcFinancialResources,
                ExplanationFormat.Amount, "Financial resources (Tier 1 + Tier 2 + regulatory adjustment) under the scenario",
                Regulation.SgRbc.FinancialResources, cells: ["SgRbcFinancialResources"]);

            string? sgFrBase = b.Input("sens.sgrbc.fr.base", "Base-scenario financial resources", row.SgRbcBaseFinancialResources,
                ExplanationFormat.Amount, "Financial resources of the Base scenario of the same sensitivity run",
                Regulation.SgRbc.FinancialResources, cells: ["SgRbcBaseFinancialResources"]);

            Derive(b, "sens.sgrbc.fr.change", "Financial resources change", row.SgRbcFinancialResourcesChange, "{0}-{1}",
                [sgFr, sgFrBase],
                "Scenario financial resources − Base financial resources", "Change in the financial resources against the Base scenario",
                ExplanationFormat.Amount, cells: ["SgRbcFinancialResourcesChange"]);

            // The formula text halves the TRR reference. For example, a TRR of 300 gives an MCR of
            // 150. The value shown is row.SgRbcMcr, and no null note is attached here.
            Derive(b, "sens.sgrbc.mcr", "Minimum capital requirement (MCR)", row.SgRbcMcr, "0.5*{0}",
                [sgTrr],
                "50% of the TRR (2.2.1(b))", "MCR under the scenario: 50% of the PCR (or the share set on the SGRBC tab)",
                ExplanationFormat.Amount, Regulation.SgRbc.Mcr, cells: ["SgRbcMcr"]);

            // Base MCR from the Base TRR reference. It gets a note when the row has no Base MCR.
            Derive(b, "sens.sgrbc.mcr.base", "Base-scenario MCR", row.SgRbcBaseMcr, "0.5*{0}",
                [sgTrrBase],
                "50% of the Base TRR (2.2.1(b))", "MCR of the Base scenario: 50% of the PCR (or the share set on the SGRBC tab)",
                ExplanationFormat.Amount, Regulation.SgRbc.Mcr, cells: ["SgRbcBaseMcr"],
                note: row.SgRbcBaseMcr is null ? "No Base-scenario result." : "");

            // Financial resources over TRR. For example, 240 / 160 = 1.5. A null CAR is passed
            // with the note that the TRR is not positive.
            Derive(b, "sens.sgrbc.car", "Capital adequacy ratio (CAR)", row.SgRbcCar, "{0}/{1}",
                [sgFr, sgTrr],
                "Financial resources ÷ TRR", "Capital adequacy ratio under the scenario",
                ExplanationFormat.Ratio, Regulation.SgRbc.Car, cells: ["SgRbcCar"],
                note: row.SgRbcCar is null
                    ? "No ratio: the TRR is not positive."
                    : "");

            Derive(b, "sens.sgrbc.car.base", "Base-scenario CAR", row.SgRbcBaseCar, "{0}/{1}",
                [sgFrBase, sgTrrBase],
                "Base financial resources ÷ Base TRR", "Capital adequacy ratio of the Base scenario",
                ExplanationFormat.Ratio, Regulation.SgRbc.Car, cells: ["SgRbcBaseCar"],
                note: row.SgRbcBaseCar is null
                    ? "No ratio in the Base scenario."
                    : "");
        }
        else
        {
            // Eight SG amounts, including the two MCRs, are written not applicable in one loop.
            // The two CARs follow in the Ratio format.
            b.NotApplicable("sens.sgrbc.status", "SG RBC 2 status", sgRbcGroupHead, ExplanationFormat.Text, cells: ["SgRbcStatus"]);
            foreach (var (id, label, source) in new[]
            {
                ("sens.sgrbc.trr", "Total risk requirement (TRR)", "SgRbcTrr"),
                ("sens.sgrbc.trr.base", "Base-scenario TRR", "SgRbcBaseTrr"),
                ("sens.sgrbc.trr.change", "TRR change", "SgRbcTrrChange"),
                ("sens.sgrbc.fr", "Financial resources", "SgRbcFinancialResources"),
                ("sens.sgrbc.fr.base", "Base-scenario financial resources", "SgRbcBaseFinancialResources"),
                ("sens.sgrbc.fr.change", "Financial resources change", "SgRbcFinancialResourcesChange"),
                ("sens.sgrbc.mcr", "Minimum capital requirement (MCR)", "SgRbcMcr"),
                ("sens.sgrbc.mcr.base", "Base-scenario MCR", "SgRbcBaseMcr")
            })
            {
                b.NotApplicable(id, label, sgRbcGroupHead, ExplanationFormat.Amount, cells: [source]);
            }

            foreach (var (id, label, source) in new[]
            {
                ("sens.sgrbc.car", "Capital adequacy ratio (CAR)", "SgRbcCar"),
                ("sens.sgrbc.car.base", "Base-scenario CAR", "SgRbcBaseCar")
            })
            {
                b.NotApplicable(id, label, sgRbcGroupHead, ExplanationFormat.Ratio, cells: [source]);
            }
        }

        // ----- Swiss SST, at the scenario ---------------------------------------------------------

        string sstGroupHead = SolvencyCalculationEngine.IsSstEnabled(ctx.Run)
            ? "Not calculated under this scenario: the SST result is incomplete (see the Swiss SST results page)."
            : "Not calculated: the Swiss SST was switched off for the sensitivity run.";

        // The interpolation formats SstSimulations with N0, which groups digits in the current
        // culture. For example, 10000 shows as "10,000" under a comma-grouping culture. A null
        // simulation count would interpolate as empty text.
        b.Group(
            "Swiss SST under the scenario",
            row.SstCalculated
                ? $"The SST is recalculated on the scenario balance sheet. The Base row and every scenario use ScenarioSimulations ({row.SstSimulations:N0}) and the same seed, so the changes are not simulation noise; the SST results page uses Simulations. SST tab items stay as entered."
                : (SolvencyCalculationEngine.IsSstEnabled(ctx.Run)
                    ? "The SST has no result under this scenario."
                    : "The SST is off."));

        // Ten ids in both branches. The simulation count is an extra item that the other regimes
        // do not have.
        if (row.SstCalculated)
        {
            b.Text("sens.sst.status", "SST status", row.SstStatus,
                "Calculation status of the SST under the scenario",
                null, "", cells: ["SstStatus"]);

            // The conditional needs a single type for both arms. The cast null makes it double?,
            // the unwrapped int converts to double, and a null count stays null.
            b.Input("sens.sst.sims", "Simulations", row.SstSimulations is int sims ? sims : (double?)null,
                ExplanationFormat.Count, "SST tab, ScenarioSimulations", cells: ["SstSimulations"]);

            // Scenario target capital. It is the SST ratio's denominator and the first term of the
            // target-capital change.
            string? sstTc = b.Input("sens.sst.tc", "Target capital", row.SstTargetCapital,
                ExplanationFormat.Amount, "Simulated ES at 1% of ΔRTK under the scenario",
                Regulation.Sst.TargetCapital, cells: ["SstTargetCapital"]);

            string? sstTcBase = b.Input("sens.sst.tc.base", "Base-scenario target capital", row.SstBaseTargetCapital,
                ExplanationFormat.Amount, "Target capital of the Base scenario of the same sensitivity run",
                Regulation.Sst.TargetCapital, cells: ["SstBaseTargetCapital"]);

            // Scenario minus Base target capital. For example, 110 against 100 gives 10.
            Derive(b, "sens.sst.tc.change", "Target capital change", row.SstTargetCapitalChange, "{0}-{1}",
                [sstTc, sstTcBase],
                "Scenario − Base target capital", "Change in the target capital against the Base scenario",
                ExplanationFormat.Amount, cells: ["SstTargetCapitalChange"]);

            string? sstRtk = b.Input("sens.sst.rtk", "Risk-bearing capital", row.SstRtk,
                ExplanationFormat.Amount, "RTK under the scenario",
                Regulation.Sst.Rtk, cells: ["SstRtk"]);

            string? sstRtkBase = b.Input("sens.sst.rtk.base", "Base-scenario risk-bearing capital", row.SstBaseRtk,
                ExplanationFormat.Amount, "RTK of the Base scenario of the same sensitivity run",
                Regulation.Sst.Rtk, cells: ["SstBaseRtk"]);

            // Scenario minus Base RTK. For example, 190 against 200 gives −10.
            Derive(b, "sens.sst.rtk.change", "RTK change", row.SstRtkChange, "{0}-{1}",
                [sstRtk, sstRtkBase],
                "Scenario − Base RTK", "Change in the RTK against the Base scenario",
                ExplanationFormat.Amount, cells: ["SstRtkChange"]);

            // RTK over target capital. For example, 180 / 100 = 1.8. A null ratio carries the note
            // that the target capital is not positive.
            Derive(b, "sens.sst.ratio", "SST ratio", row.SstRatio, "{0}/{1}",
                [sstRtk, sstTc],
                "RTK ÷ target capital", "SST ratio under the scenario",
                ExplanationFormat.Ratio, Regulation.Sst.Ratio, cells: ["SstRatio"],
                note: row.SstRatio is null
                    ? "No ratio: the target capital is not positive."
                    : "");

            Derive(b, "sens.sst.ratio.base", "Base-scenario SST ratio", row.SstBaseRatio, "{0}/{1}",
                [sstRtkBase, sstTcBase],
                "Base RTK ÷ Base target capital", "SST ratio of the Base scenario",
                ExplanationFormat.Ratio, Regulation.Sst.Ratio, cells: ["SstBaseRatio"],
                note: row.SstBaseRatio is null
                    ? "No ratio in the Base scenario."
                    : "");
        }
        else
        {
            b.NotApplicable("sens.sst.status", "SST status", sstGroupHead, ExplanationFormat.Text, cells: ["SstStatus"]);
            // The simulation count gets its own not-applicable entry in the Count format, matching
            // the format used when the SST is calculated.
            b.NotApplicable("sens.sst.sims", "Simulations", sstGroupHead, ExplanationFormat.Count, cells: ["SstSimulations"]);
            foreach (var (id, label, source) in new[]
            {
                ("sens.sst.tc", "Target capital", "SstTargetCapital"),
                ("sens.sst.tc.base", "Base-scenario target capital", "SstBaseTargetCapital"),
                ("sens.sst.tc.change", "Target capital change", "SstTargetCapitalChange"),
                ("sens.sst.rtk", "Risk-bearing capital", "SstRtk"),
                ("sens.sst.rtk.base", "Base-scenario risk-bearing capital", "SstBaseRtk"),
                ("sens.sst.rtk.change", "RTK change", "SstRtkChange")
            })
            {
                b.NotApplicable(id, label, sstGroupHead, ExplanationFormat.Amount, cells: [source]);
            }

            foreach (var (id, label, source) in new[]
            {
                ("sens.sst.ratio", "SST ratio", "SstRatio"),
                ("sens.sst.ratio.base", "Base-scenario SST ratio", "SstBaseRatio")
            })
            {
                b.NotApplicable(id, label, sstGroupHead, ExplanationFormat.Ratio, cells: [source]);
            }
        }

        // ----- South Africa SAM, at the scenario --------------------------------------------------

        string samGroupHead = SolvencyCalculationEngine.IsSamEnabled(ctx.Run)
            ? "Not calculated under this scenario: the SAM result is incomplete (see the South Africa SAM results page)."
            : "Not calculated: South Africa SAM was switched off for the sensitivity run.";

        // South Africa SAM group. Its calculated description states that the built-in factors are
        // unchanged.
        b.Group(
            "South Africa SAM under the scenario",
            row.SamCalculated
                ? "SAM is recalculated on the scenario balance sheet, including the interest rate risk on the scenario curves. SAM tab items and SAM_ amounts stay as entered; the built-in factors are unchanged."
                : (SolvencyCalculationEngine.IsSamEnabled(ctx.Run)
                    ? "SAM has no result under this scenario."
                    : "SAM is off."));

        // Eleven ids in both branches: status, the SCR trio, the own-funds trio, the MCR pair and
        // the two cover ratios.
        if (row.SamCalculated)
        {
            b.Text("sens.sam.status", "SAM status", row.SamStatus,
                "Calculation status of SAM under the scenario",
                null, "", cells: ["SamStatus"]);

            // Scenario SCR. The description lists its components; the reference becomes the
            // cover-ratio denominator.
            string? samScr = b.Input("sens.sam.scr", "Solvency capital requirement (SCR)", row.SamScr,
                ExplanationFormat.Amount, "SCR = BSCR + SCR_Op + SCR_Part + Adj_DT under the scenario",
                Regulation.Sam.Scr, cells: ["SamScr"]);

            string? samScrBase = b.Input("sens.sam.scr.base", "Base-scenario SCR", row.SamBaseScr,
                ExplanationFormat.Amount, "SCR of the Base scenario of the same sensitivity run",
                Regulation.Sam.Scr, cells: ["SamBaseScr"]);

            Derive(b, "sens.sam.scr.change", "SCR change", row.SamScrChange, "{0}-{1}",
                [samScr, samScrBase],
                "Scenario SCR − Base SCR", "Change in the SCR against the Base scenario",
                ExplanationFormat.Amount, cells: ["SamScrChange"]);

            // Scenario eligible own funds. This is the numerator of the SCR cover ratio.
            string? samOf = b.Input("sens.sam.of", "Eligible own funds", row.SamEligibleOwnFunds,
                ExplanationFormat.Amount, "Eligible own funds for the SCR (Tier 1 with the tier limits of FSI 2.3 9.2) under the scenario",
                Regulation.Sam.EligibilityScr, cells: ["SamEligibleOwnFunds"]);

            string? samOfBase = b.Input("sens.sam.of.base", "Base-scenario eligible own funds", row.SamBaseEligibleOwnFunds,
                ExplanationFormat.Amount, "Eligible own funds of the Base scenario of the same sensitivity run",
                Regulation.Sam.EligibilityScr, cells: ["SamBaseEligibleOwnFunds"]);

            Derive(b, "sens.sam.of.change", "Eligible own funds change", row.SamEligibleOwnFundsChange, "{0}-{1}",
                [samOf, samOfBase],
                "Scenario eligible own funds − Base eligible own funds", "Change in the eligible own funds against the Base scenario",
                ExplanationFormat.Amount, cells: ["SamEligibleOwnFundsChange"]);

            // The MCR reference is not kept, because no change or ratio below uses it. The
            // description gives the corridor: the linear MCR floored at 25% and capped at 45% of
            // the SCR, then compared with the absolute minimum. For example, with an SCR of 100
            // and a linear MCR of 20, the floor lifts it to 25 before the absolute minimum
            // applies.
            b.Input("sens.sam.mcr", "Minimum capital requirement (MCR)", row.SamMcr,
                ExplanationFormat.Amount, "max(min(max(linear MCR, 25% × SCR), 45% × SCR), the absolute minimum) under the scenario (FSI 3)",
                Regulation.Sam.Mcr, cells: ["SamMcr"]);

            // The Base MCR is nullable. It is unwrapped into an Input, or written as not
            // applicable with the regulation reference kept.
            if (row.SamBaseMcr is double samBaseMcr)
            {
                b.Input("sens.sam.mcr.base", "Base-scenario MCR", samBaseMcr, ExplanationFormat.Amount,
                    "MCR of the Base scenario of the same sensitivity run", Regulation.Sam.Mcr, cells: ["SamBaseMcr"]);
            }
            else
            {
                b.NotApplicable("sens.sam.mcr.base", "Base-scenario MCR", "No Base-scenario result.",
                    ExplanationFormat.Amount, Regulation.Sam.Mcr, cells: ["SamBaseMcr"]);
            }

            // Eligible own funds over SCR. For example, 150 / 100 = 1.5. A null cover carries the
            // note that the SCR is not positive.
            Derive(b, "sens.sam.cover", "SCR cover ratio", row.SamScrCover, "{0}/{1}",
                [samOf, samScr],
                "Eligible own funds ÷ SCR", "SCR cover ratio under the scenario",
                ExplanationFormat.Ratio, Regulation.Sam.CoverRatio, cells: ["SamScrCover"],
                note: row.SamScrCover is null
                    ? "No ratio: the SCR is not positive."
                    : "");

            Derive(b, "sens.sam.cover.base", "Base-scenario SCR cover ratio", row.SamBaseScrCover, "{0}/{1}",
                [samOfBase, samScrBase],
                "Base eligible own funds ÷ Base SCR", "SCR cover ratio of the Base scenario",
                ExplanationFormat.Ratio, Regulation.Sam.CoverRatio, cells: ["SamBaseScrCover"],
                note: row.SamBaseScrCover is null
                    ? "No ratio in the Base scenario."
                    : "");
        }
        else
        {
            b.NotApplicable("sens.sam.status", "SAM status", samGroupHead, ExplanationFormat.Text, cells: ["SamStatus"]);
            // Eight SAM amounts, including both MCRs, are marked not applicable in one loop.
            foreach (var (id, label, source) in new[]
            {
                ("sens.sam.scr", "Solvency capital requirement (SCR)", "SamScr"),
                ("sens.sam.scr.base", "Base-scenario SCR", "SamBaseScr"),
                ("sens.sam.scr.change", "SCR change", "SamScrChange"),
                ("sens.sam.of", "Eligible own funds", "SamEligibleOwnFunds"),
                ("sens.sam.of.base", "Base-scenario eligible own funds", "SamBaseEligibleOwnFunds"),
                ("sens.sam.of.change", "Eligible own funds change", "SamEligibleOwnFundsChange"),
                ("sens.sam.mcr", "Minimum capital requirement (MCR)", "SamMcr"),
                ("sens.sam.mcr.base", "Base-scenario MCR", "SamBaseMcr")
            })
            {
                b.NotApplicable(id, label, samGroupHead, ExplanationFormat.Amount, cells: [source]);
            }

            foreach (var (id, label, source) in new[]
            {
                ("sens.sam.cover", "SCR cover ratio", "SamScrCover"),
                ("sens.sam.cover.base", "Base-scenario SCR cover ratio", "SamBaseScrCover")
            })
            {
                b.NotApplicable(id, label, samGroupHead, ExplanationFormat.Ratio, cells: [source]);
            }
        }

        // ----- S&P capital model, at the scenario -------------------------------------------------

        string sandpGroupHead = SolvencyCalculationEngine.IsSandPEnabled(ctx.Run)
            ? "Not calculated under this scenario: the S&P result is incomplete (see the S&P capital model results page)."
            : "Not calculated: the S&P capital model was switched off for the sensitivity run.";

        // S&P group. Its calculated description lists every part recalculated from scenario
        // values, while the S&P tab items and SP_ amounts stay as entered.
        b.Group(
            "S&P capital model under the scenario",
            row.SandPCalculated
                ? "The S&P capital model is recalculated on the scenario balance sheet: the asset charges on the scenario values, the interest rate risk, the insurance risks on the scenario best estimates, the diversification and total adjusted capital from the scenario net assets. S&P tab items and SP_ amounts stay as entered; the built-in factors are unchanged."
                : (SolvencyCalculationEngine.IsSandPEnabled(ctx.Run)
                    ? "The S&P capital model has no result under this scenario."
                    : "The S&P capital model is off."));

        // Fifteen ids in both branches: status, two amount trios, the 99.99% pair, four capital
        // ratios and two category texts.
        if (row.SandPCalculated)
        {
            b.Text("sens.sandp.status", "S&P status", row.SandPStatus,
                "Calculation status of the S&P capital model under the scenario",
                null, "", cells: ["SandPStatus"]);

            // Requirement at 99.5%. It is the denominator of the 99.5% capital ratio and the first
            // term of the requirement change.
            string? sandpReq = b.Input("sens.sandp.req", "Total requirement at 99.5%", row.SandPRequirement,
                ExplanationFormat.Amount, "The diversified requirement at 99.5% (moderate stress) under the scenario",
                Regulation.SandP.Requirement, cells: ["SandPRequirement"]);

            string? sandpReqBase = b.Input("sens.sandp.req.base", "Base-scenario requirement at 99.5%", row.SandPBaseRequirement,
                ExplanationFormat.Amount, "The requirement at 99.5% of the Base scenario of the same sensitivity run",
                Regulation.SandP.Requirement, cells: ["SandPBaseRequirement"]);

            // Scenario requirement minus Base requirement. For example, 210 against 200 gives 10.
            Derive(b, "sens.sandp.req.change", "Requirement change", row.SandPRequirementChange, "{0}-{1}",
                [sandpReq, sandpReqBase],
                "Scenario requirement − Base requirement", "Change in the requirement at 99.5% against the Base scenario",
                ExplanationFormat.Amount, cells: ["SandPRequirementChange"]);

            // Scenario TAC. It is the shared numerator of both the 99.5% and the 99.99% capital
            // ratios.
            string? sandpTac = b.Input("sens.sandp.tac", "Total adjusted capital", row.SandPTotalAdjustedCapital,
                ExplanationFormat.Amount, "TAC under the scenario: the scenario net assets with the adjustments of Table 1 and the hybrids within the limits of Table 2",
                Regulation.SandP.TotalAdjustedCapital, cells: ["SandPTotalAdjustedCapital"]);

            string? sandpTacBase = b.Input("sens.sandp.tac.base", "Base-scenario total adjusted capital", row.SandPBaseTotalAdjustedCapital,
                ExplanationFormat.Amount, "TAC of the Base scenario of the same sensitivity run",
                Regulation.SandP.TotalAdjustedCapital, cells: ["SandPBaseTotalAdjustedCapital"]);

            Derive(b, "sens.sandp.tac.change", "TAC change", row.SandPTotalAdjustedCapitalChange, "{0}-{1}",
                [sandpTac, sandpTacBase],
                "Scenario TAC − Base TAC", "Change in total adjusted capital against the Base scenario",
                ExplanationFormat.Amount, cells: ["SandPTotalAdjustedCapitalChange"]);

            // Requirement at 99.99%. It is kept as the denominator of the extreme capital ratio
            // and has no change item.
            string? sandpExtreme = b.Input("sens.sandp.req99", "Total requirement at 99.99%", row.SandPExtremeRequirement,
                ExplanationFormat.Amount, "The diversified requirement at 99.99% (extreme stress, with the 30% haircut on the diversification credit) under the scenario",
                Regulation.SandP.Requirement, cells: ["SandPExtremeRequirement"]);

            // Both arms return a string, so sandpExtremeBase always holds a reference. When the
            // Base value is missing, that reference is the not-applicable item. The Base 99.99%
            // ratio below then points at that entry as its denominator.
            string? sandpExtremeBase = row.SandPBaseExtremeRequirement is double sandpBaseExtreme
                ? b.Input("sens.sandp.req99.base", "Base-scenario requirement at 99.99%", sandpBaseExtreme,
                    ExplanationFormat.Amount, "The requirement at 99.99% of the Base scenario of the same sensitivity run",
                    Regulation.SandP.Requirement, cells: ["SandPBaseExtremeRequirement"])
                : b.NotApplicable("sens.sandp.req99.base", "Base-scenario requirement at 99.99%", "No Base-scenario result.",
                    ExplanationFormat.Amount, Regulation.SandP.Requirement, cells: ["SandPBaseExtremeRequirement"]);

            // TAC over the 99.5% requirement. For example, 300 / 200 = 1.5.
            Derive(b, "sens.sandp.ratio", "Capital ratio at 99.5%", row.SandPRatio, "{0}/{1}",
                [sandpTac, sandpReq],
                "TAC ÷ requirement at 99.5%", "Capital ratio at 99.5% under the scenario",
                ExplanationFormat.Ratio, Regulation.SandP.CapitalRatio, cells: ["SandPRatio"],
                note: row.SandPRatio is null
                    ? "No ratio: the requirement is not positive."
                    : "");

            Derive(b, "sens.sandp.ratio.base", "Base-scenario capital ratio at 99.5%", row.SandPBaseRatio, "{0}/{1}",
                [sandpTacBase, sandpReqBase],
                "Base TAC ÷ Base requirement at 99.5%", "Capital ratio at 99.5% of the Base scenario",
                ExplanationFormat.Ratio, Regulation.SandP.CapitalRatio, cells: ["SandPBaseRatio"],
                note: row.SandPBaseRatio is null
                    ? "No ratio in the Base scenario."
                    : "");

            // The same TAC over the 99.99% requirement. For example, 300 / 250 = 1.2. The stricter
            // requirement gives the lower ratio for the same capital.
            Derive(b, "sens.sandp.ratio99", "Capital ratio at 99.99%", row.SandPExtremeRatio, "{0}/{1}",
                [sandpTac, sandpExtreme],
                "TAC ÷ requirement at 99.99%", "Capital ratio at 99.99% under the scenario",
                ExplanationFormat.Ratio, Regulation.SandP.CapitalRatio, cells: ["SandPExtremeRatio"],
                note: row.SandPExtremeRatio is null
                    ? "No ratio: the requirement is not positive."
                    : "");

            // Base TAC over whatever reference the conditional above produced. It carries a note
            // when the row has no Base extreme ratio.
            Derive(b, "sens.sandp.ratio99.base", "Base-scenario capital ratio at 99.99%", row.SandPBaseExtremeRatio, "{0}/{1}",
                [sandpTacBase, sandpExtremeBase],
                "Base TAC ÷ Base requirement at 99.99%", "Capital ratio at 99.99% of the Base scenario",
                ExplanationFormat.Ratio, Regulation.SandP.CapitalRatio, cells: ["SandPBaseExtremeRatio"],
                note: row.SandPBaseExtremeRatio is null
                    ? "No ratio in the Base scenario."
                    : "");

            // The category is text from the row. The description records how it is assigned and
            // marks it as an indication only.
            b.Text("sens.sandp.category", "Capital and earnings", row.SandPCategory,
                "Table 8 of the Insurers Rating Methodology on the scenario figures: the highest level whose requirement TAC covers, else Fair, Marginal or Weak by the shortfall at 99.5%; an indication, not S&P's assessment",
                Regulation.SandP.CapitalAndEarnings, cells: ["SandPCategory"]);

            b.Text("sens.sandp.category.base", "Base-scenario capital and earnings", row.SandPBaseCategory,
                "The capital and earnings category of the Base scenario of the same sensitivity run",
                Regulation.SandP.CapitalAndEarnings, cells: ["SandPBaseCategory"]);
        }
        else
        {
            // In this branch the status and the two category items share one Text loop. In the
            // other regimes the status is written on its own.
            foreach (var (id, label, source) in new[]
            {
                ("sens.sandp.status", "S&P status", "SandPStatus"),
                ("sens.sandp.category", "Capital and earnings", "SandPCategory"),
                ("sens.sandp.category.base", "Base-scenario capital and earnings", "SandPBaseCategory")
            })
            {
                b.NotApplicable(id, label, sandpGroupHead, ExplanationFormat.Text, cells: [source]);
            }

            // Eight S&P amounts, including both 99.99% requirements, are marked not applicable
            // with sandpGroupHead.
            foreach (var (id, label, source) in new[]
            {
                ("sens.sandp.req", "Total requirement at 99.5%", "SandPRequirement"),
                ("sens.sandp.req.base", "Base-scenario requirement at 99.5%", "SandPBaseRequirement"),
                ("sens.sandp.req.change", "Requirement change", "SandPRequirementChange"),
                ("sens.sandp.tac", "Total adjusted capital", "SandPTotalAdjustedCapital"),
                ("sens.sandp.tac.base", "Base-scenario total adjusted capital", "SandPBaseTotalAdjustedCapital"),
                ("sens.sandp.tac.change", "TAC change", "SandPTotalAdjustedCapitalChange"),
                ("sens.sandp.req99", "Total requirement at 99.99%", "SandPExtremeRequirement"),
                ("sens.sandp.req99.base", "Base-scenario requirement at 99.99%", "SandPBaseExtremeRequirement")
            })
            {
                b.NotApplicable(id, label, sandpGroupHead, ExplanationFormat.Amount, cells: [source]);
            }

            // The four capital ratios close the block in the Ratio format. This completes the
            // fifteen ids that match the calculated branch.
            foreach (var (id, label, source) in new[]
            {
                ("sens.sandp.ratio", "Capital ratio at 99.5%", "SandPRatio"),
                ("sens.sandp.ratio.base", "Base-scenario capital ratio at 99.5%", "SandPBaseRatio"),
                ("sens.sandp.ratio99", "Capital ratio at 99.99%", "SandPExtremeRatio"),
                ("sens.sandp.ratio99.base", "Base-scenario capital ratio at 99.99%", "SandPBaseExtremeRatio")
            })
            {
                b.NotApplicable(id, label, sandpGroupHead, ExplanationFormat.Ratio, cells: [source]);
            }
        }
    }
}
