/*
 * Builds the credit-risk and concentration-risk sections of one holding's ICS explanation from its
 * allocated charge result. Each of the two section methods opens a group, reads display values
 * through IcsDisplayMask, and then takes exactly one branch: not computed, fund look-through, no
 * factor or excluded, or a full derivation. Every branch ends by naming the charge row as the
 * group result. The credit section calls AddMortgageAudit on every path, so the mortgage rows are
 * always present. The concentration section hands the group charge to AddCounterpartyGroupCharge
 * or AddPropertyGroupCharge, which must add the ics.conc.groupcharge row before the allocation
 * formula that refers to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MimeNo.Models;

namespace MimeNo.Engine.Explanations
{
    /// <summary>
    /// <para>
    /// Explains the ICS own funds charge of one holding of the
    /// own-funds balance sheet, built from its
    /// <see cref="MimeNo.Models.IcsAssetChargeResult"/>.
    /// </para>
    /// </summary>
    public sealed partial class IcsExplainer : IItemExplainer, ICellExplainer
    {
        /// <summary>
        /// <para>
        /// Appends the ICS credit risk allocation of one holding: its exposure, maturity,
        /// factor and the resulting credit charge.
        /// </para>
        /// </summary>
        /// <param name="b">The explanation being built, in its credit group.</param>
        /// <param name="row">The allocated charge of the holding.</param>
        /// <param name="classification">
        /// <para>
        /// The most specific supplied classification of the holding, or <see langword="null"/>.
        /// </para>
        /// </param>
        /// <remarks>
        /// <para>
        /// A holding whose own charge is NOT computed shows the reason where a figure would
        /// be, for every quantity. A fund looked through shows the sums of its underlying
        /// holdings, which the analysis shows one by one. A holding with no credit factor
        /// names why it carries no credit charge.
        /// </para>
        /// </remarks>
        private static void AddAssetCredit(
            ExplanationBuilder b,
            IcsAssetChargeResult row,
            IcsAssetClassificationInput? classification)
        {
            // Opening the group first puts every row added below into the credit section. Each
            // branch later closes the section by naming ics.cr.charge as its result.
            b.Group(
                "Credit risk",
                "Credit exposure multiplied by the ICS factor for its exposure class, rating category and maturity.");

            // A missing credit charge, for whatever reason Value returns none, selects the
            // not-computed branch. In that branch, the figures read further down are never used.
            var charge = IcsDisplayMask.Value(row, "DisplayCreditCharge");
            // Read once here but used only in the full-calculation branch, where it picks the
            // mortgage regulation entry instead of the factor-table lookup.
            var isMortgage = row.MortgageAudit.IsMortgage;

            // A holding whose charge is not computed shows the reason in place of every figure.
            if (!charge.HasValue)
            {
                // CreditAvailable separates a calculation that ran but is incomplete from one
                // where no factor could apply. The chosen lead text is passed to Reason together
                // with the row's own calculation note.
                var why = Reason(
                    row.CreditAvailable
                        ? "Not shown: the credit calculation for this holding is incomplete."
                        : "Not available: no credit factor could be applied to this holding.",
                    row.CreditCalculationNote);

                // Every credit row key is still written, each carrying the same reason text. The
                // section therefore has the same rows whether or not figures exist.
                Blank(b, "ics.cr.exposure", "Credit exposure", why,
                    new[] { "CreditExposure" },
                    ExplanationFormat.Amount, Regulation.Ics.Credit);
                Blank(b, "ics.cr.maturity", "Effective maturity", why,
                    new[] { "CreditEffectiveMaturityYears" },
                    ExplanationFormat.Years, Regulation.Ics.CreditMaturity);
                Blank(b, "ics.cr.factor", "Credit factor", why,
                    new[] { "CreditFactor" },
                    ExplanationFormat.Percent, Regulation.Ics.Credit);

                // The mortgage rows receive this same reason. A non-mortgage holding with no
                // computed charge then shows why, not "Not a mortgage loan."
                AddMortgageAudit(b, row, why);
                Blank(b, "ics.cr.charge", "Credit charge", why,
                    CreditChargeCells, ExplanationFormat.Amount, Regulation.Ics.Credit);

                // GroupResult comes just before each return, so every path designates the charge
                // row as the section's result.
                b.GroupResult("ics.cr.charge");
                return;
            }

            // Each of these can be null independently of the others. Which ones are null drives
            // the branches below; the charge itself is known to be present from here on.
            var exposure = IcsDisplayMask.Value(row, "CreditExposure");
            var factor = IcsDisplayMask.Value(row, "CreditFactor");
            var maturity = IcsDisplayMask.Value(row, "CreditEffectiveMaturityYears");

            // The exposure class row is written for every computed holding, funds and factor-less
            // holdings included, before the branch-specific rows.
            b.Text(
                "ics.cr.class",
                "Credit exposure class",
                Plain(row.CreditExposureClass),
                string.Empty,
                Regulation.Ics.Credit);

            // A non-empty look-through collection marks a fund. Because this test comes before the
            // factor test, a fund always takes this branch, whether or not a factor value is
            // present.
            if (row.LookThroughCharges.Count > 0)
            {
                // Exposure and charge are shown as plain inputs rather than derived, because each
                // is a sum over underlying holdings. No single exposure × factor product
                // reproduces them.
                b.Input(
                    "ics.cr.exposure",
                    "Credit exposure",
                    exposure,
                    ExplanationFormat.Amount,
                    "Sum of the owned underlying holdings' credit exposures " +
                    "(fund look-through table)",
                    Regulation.Ics.LookThrough,
                    null,
                    string.Empty,
                    null,
                    new[] { "CreditExposure" });

                // Maturity and factor are blanked, not summed, because each underlying holding has
                // its own. There is no meaningful single value to show.
                Blank(b, "ics.cr.maturity", "Effective maturity",
                    "Each owned underlying holding uses its own maturity.",
                    new[] { "CreditEffectiveMaturityYears" },
                    ExplanationFormat.Years, Regulation.Ics.CreditMaturity);
                Blank(b, "ics.cr.factor", "Credit factor",
                    "No single factor: each owned underlying holding uses its own factor " +
                    "(fund look-through table).",
                    new[] { "CreditFactor" },
                    ExplanationFormat.Percent, Regulation.Ics.Credit);

                // AddMortgageAudit shows this reason only when the row is not classed as a
                // mortgage. Otherwise it shows the mortgage inputs as usual.
                AddMortgageAudit(b, row, "Not a mortgage loan.");

                b.Input(
                    "ics.cr.charge",
                    "Credit charge",
                    charge,
                    ExplanationFormat.Amount,
                    "Sum of the owned underlying holdings' credit charges " +
                    "(fund look-through table)",
                    Regulation.Ics.LookThrough,
                    null,
                    string.Empty,
                    null,
                    CreditChargeCells);
                b.GroupResult("ics.cr.charge");
                return;
            }

            // A charge exists but no factor does: the holding carries no credit charge of its own.
            // Its exposure may still have been supplied and is shown if so.
            if (!factor.HasValue)
            {
                // The exposure row takes the supplied value when there is one. Otherwise it is
                // blanked with the same no-factor reason as maturity and factor.
                if (exposure.HasValue)
                {
                    b.Input(
                        "ics.cr.exposure",
                        "Credit exposure",
                        exposure,
                        ExplanationFormat.Amount,
                        "ICS asset classifications: CreditExposureAmount",
                        null,
                        null,
                        string.Empty,
                        null,
                        new[] { "CreditExposure" });
                }
                else
                {
                    Blank(b, "ics.cr.exposure", "Credit exposure",
                        "No credit factor applies to this exposure class.",
                        new[] { "CreditExposure" },
                        ExplanationFormat.Amount, Regulation.Ics.Credit);
                }

                Blank(b, "ics.cr.maturity", "Effective maturity",
                    "No credit factor applies to this exposure class.",
                    new[] { "CreditEffectiveMaturityYears" },
                    ExplanationFormat.Years, Regulation.Ics.CreditMaturity);
                Blank(b, "ics.cr.factor", "Credit factor",
                    "No credit factor applies to this exposure class.",
                    new[] { "CreditFactor" },
                    ExplanationFormat.Percent, Regulation.Ics.Credit);

                AddMortgageAudit(b, row, "Not a mortgage loan.");

                // The charge is still shown as an input. Its source text depends on
                // NoLookThroughEquityApplied. Equity treatment cites the no-look-through rule.
                // Otherwise the text quotes the lower-cased class, e.g. if Plain yields "Cash" it
                // reads "Not subject to credit risk: cash classification".
                b.Input(
                    "ics.cr.charge",
                    "Credit charge",
                    charge,
                    ExplanationFormat.Amount,
                    row.NoLookThroughEquityApplied
                        ? "Whole investment treated as other equity (no separate credit charge)"
                        : "Not subject to credit risk: " + Plain(row.CreditExposureClass).ToLowerInvariant() +
                          " classification",
                    row.NoLookThroughEquityApplied ? Regulation.Ics.NoLookThrough : Regulation.Ics.Credit,
                    null,
                    string.Empty,
                    null,
                    CreditChargeCells);
                b.GroupResult("ics.cr.charge");
                return;
            }

            // factorEntry supplies both the citation prefix of the factor row's source text and
            // the regulation attached to the factor and charge rows. Mortgage loans bypass the
            // factor-table lookup by reference.
            var factorEntry = isMortgage
                ? Regulation.Ics.CreditMortgage
                : Regulation.Ics.CreditFactorTable(row.CreditFactorReference);

            // Only the source label depends on the classification. The value always comes from the
            // row. With no classification, or no CreditExposureAmount in it, the label says the
            // absolute base value was used.
            b.Input(
                "ics.cr.exposure",
                "Credit exposure",
                exposure,
                ExplanationFormat.Amount,
                classification is not null && classification.CreditExposureAmount.HasValue
                    ? "ICS asset classifications: CreditExposureAmount"
                    : "Absolute base value of the holding (no separate credit exposure supplied)",
                Regulation.Ics.Credit,
                null,
                string.Empty,
                null,
                new[] { "CreditExposure" });

            // A null maturity means the chosen factor does not depend on maturity.
            // GetValueOrDefault is reached only after HasValue has been checked.
            if (maturity.HasValue)
            {
                b.Input(
                    "ics.cr.maturity",
                    "Effective maturity",
                    maturity.GetValueOrDefault(),
                    ExplanationFormat.Years,
                    classification is not null && classification.MaturityYears.HasValue
                        ? "ICS asset classifications: MaturityYears (effective maturity of the " +
                          "connected group and rating bucket)"
                        : "Remaining contractual maturity",
                    Regulation.Ics.CreditMaturity,
                    null,
                    string.Empty,
                    null,
                    new[] { "CreditEffectiveMaturityYears" });
            }
            else
            {
                Blank(b, "ics.cr.maturity", "Effective maturity",
                    "Not used: this factor does not depend on maturity.",
                    new[] { "CreditEffectiveMaturityYears" },
                    ExplanationFormat.Years, Regulation.Ics.CreditMaturity);
            }

            // A blank CreditRatingBasis falls back to RatingCategoryDisplay. The detail column
            // carries the brief form of how the rating was selected.
            b.Text(
                "ics.cr.rating",
                "Rating basis",
                string.IsNullOrWhiteSpace(row.CreditRatingBasis)
                    ? row.RatingCategoryDisplay
                    : Plain(row.CreditRatingBasis),
                Brief(row.RatingSelectionBasis),
                Regulation.Ics.Rating);

            // BandWords is also reused, lower-cased, in the factor row's source text below. The
            // band row and the factor citation therefore use the same wording.
            b.Text(
                "ics.cr.band",
                "Maturity band",
                BandWords(row.CreditMaturityBand),
                string.Empty,
                Regulation.Ics.CreditMaturity);

            // In this branch the mortgage rows sit between the band row and the factor row. For a
            // non-mortgage holding, they are blanked with "Not a mortgage loan."
            AddMortgageAudit(b, row, "Not a mortgage loan.");

            // The source text joins the citation, class, rating and band. For example, Plain
            // giving "Corporate", rating "A" and band words "5 to 10 years" produce "<citation>:
            // corporate, A, 5 to 10 years".
            b.Input(
                "ics.cr.factor",
                "Credit factor",
                factor,
                ExplanationFormat.Percent,
                factorEntry.Citation + ": " +
                Plain(row.CreditExposureClass).ToLowerInvariant() + ", " +
                row.RatingCategoryDisplay + ", " +
                BandWords(row.CreditMaturityBand).ToLowerInvariant(),
                factorEntry,
                null,
                string.Empty,
                null,
                new[] { "CreditFactor" });

            // {0} and {1} bind in order to the exposure and factor rows added above. Exposure
            // 2,000,000 at factor 1.5% gives 30,000, and a negative product gives 0. The value
            // shown is the calculation's own charge.
            Derive(b, "ics.cr.charge", "Credit charge", charge, "MAX(0,{0}*{1})",
                new[] { "ics.cr.exposure", "ics.cr.factor" }, ExplanationFormat.Amount,
                "Exposure × factor", "Credit charge from the ICS calculation", factorEntry,
                CreditChargeCells,
                "Item amount before diversification with the other risk modules.");

            b.GroupResult("ics.cr.charge");
        }


        /// <summary>
        /// <para>
        /// Appends the mortgage-specific inputs of the ICS credit module for a holding the
        /// calculation classifies as a mortgage loan, and an indicative note otherwise.
        /// </para>
        /// </summary>
        private static void AddMortgageAudit(ExplanationBuilder b, IcsAssetChargeResult row, string reasonWhenNotShown)
        {
            // The three mortgage figures are read by dotted path from the same display mask. Each
            // may be null independently, so each is shown or blanked on its own.
            var mortgage = row.MortgageAudit;
            var ltv = IcsDisplayMask.Value(row, "MortgageAudit.LoanToValue");
            var dscr = IcsDisplayMask.Value(row, "MortgageAudit.DebtServiceCoverageRatio");
            var borrower = IcsDisplayMask.Value(row, "MortgageAudit.RegularBorrowerFactor");

            // For a non-mortgage holding, the method row is left out. The three input rows are
            // still written, blanked with the caller's reason, so the row set stays stable.
            if (!mortgage.IsMortgage)
            {
                Blank(b, "ics.mtg.ltv", "Loan-to-value ratio", reasonWhenNotShown,
                    new[] { "MortgageAudit.LoanToValue" },
                    ExplanationFormat.Percent, Regulation.Ics.CreditMortgage);
                Blank(b, "ics.mtg.dscr", "Debt-service cover", reasonWhenNotShown,
                    new[] { "MortgageAudit.DebtServiceCoverageRatio" },
                    ExplanationFormat.Factor, Regulation.Ics.CreditMortgage);
                Blank(b, "ics.mtg.borrower", "Regular borrower factor", reasonWhenNotShown,
                    new[] { "MortgageAudit.RegularBorrowerFactor" },
                    ExplanationFormat.Percent, Regulation.Ics.CreditMortgage);
                return;
            }

            // The detail column appends the commercial category only when one is present. For
            // example, status "performing" with category "C2" gives "performing; category C2"
            // after Plain.
            b.Text(
                "ics.mtg.method",
                "Mortgage method",
                Plain(mortgage.Method),
                string.IsNullOrWhiteSpace(mortgage.CommercialCategory)
                    ? Plain(mortgage.PerformanceStatus)
                    : Plain(mortgage.PerformanceStatus) + "; category " + mortgage.CommercialCategory,
                Regulation.Ics.CreditMortgage);

            // A null LTV is blanked with a generic text. The code cannot tell "not supplied" apart
            // from "not used by this method".
            if (ltv.HasValue)
            {
                b.Input(
                    "ics.mtg.ltv",
                    "Loan-to-value ratio",
                    ltv,
                    ExplanationFormat.Percent,
                    "ICS asset classifications (mortgage fields): MortgageLoanToValue",
                    Regulation.Ics.CreditMortgage,
                    null,
                    string.Empty,
                    null,
                    new[] { "MortgageAudit.LoanToValue" });
            }
            else
            {
                Blank(b, "ics.mtg.ltv", "Loan-to-value ratio",
                    "Not supplied or not used by this mortgage method.",
                    new[] { "MortgageAudit.LoanToValue" },
                    ExplanationFormat.Percent, Regulation.Ics.CreditMortgage);
            }

            // Debt-service cover is formatted as a factor, not a percent, unlike the LTV and
            // borrower rows.
            if (dscr.HasValue)
            {
                b.Input(
                    "ics.mtg.dscr",
                    "Debt-service cover",
                    dscr,
                    ExplanationFormat.Factor,
                    "ICS asset classifications (mortgage fields): MortgageDebtServiceCoverageRatio",
                    Regulation.Ics.CreditMortgage,
                    null,
                    string.Empty,
                    null,
                    new[] { "MortgageAudit.DebtServiceCoverageRatio" });
            }
            else
            {
                Blank(b, "ics.mtg.dscr", "Debt-service cover",
                    "Not supplied or not used by this mortgage method.",
                    new[] { "MortgageAudit.DebtServiceCoverageRatio" },
                    ExplanationFormat.Factor, Regulation.Ics.CreditMortgage);
            }

            // The regular borrower factor is shown only when present. Its source text names the
            // borrower class from the mortgage audit.
            if (borrower.HasValue)
            {
                b.Input(
                    "ics.mtg.borrower",
                    "Regular borrower factor",
                    borrower,
                    ExplanationFormat.Percent,
                    "Credit factor of the borrower class (" + Plain(mortgage.RegularBorrowerClass) +
                    ") used for loans not dependent on property income",
                    Regulation.Ics.CreditMortgage,
                    null,
                    string.Empty,
                    null,
                    new[] { "MortgageAudit.RegularBorrowerFactor" });
            }
            else
            {
                Blank(b, "ics.mtg.borrower", "Regular borrower factor",
                    "Not used by this mortgage method.",
                    new[] { "MortgageAudit.RegularBorrowerFactor" },
                    ExplanationFormat.Percent, Regulation.Ics.CreditMortgage);
            }
        }


        /// <summary>
        /// <para>
        /// Appends the ICS concentration risk allocation of one holding: its share of the
        /// charge of its concentration group, taken from the concentration calculation.
        /// </para>
        /// </summary>
        /// <param name="row">The allocated charge of the holding.</param>
        /// <param name="classification">
        /// <para>
        /// The most specific supplied classification of the holding, or <see langword="null"/>.
        /// </para>
        /// </param>
        /// <param name="b">The explanation being built, in its concentration group.</param>
        /// <param name="ics">The ICS package the holding was calculated from.</param>
        /// <remarks>
        /// <para>
        /// Mirrors the credit allocation above in the same two respects. A fund is looked
        /// through: its charges are its underlying holdings', analysable one at a time, and
        /// no single net exposure or group can stand for all of them. And a holding whose
        /// own result is not computed - no calculation, or a failed one - has no group: it
        /// is shown as not computed, the reason where it would otherwise have been an empty
        /// cell, with no group section at all. An allocated charge and an audit that says
        /// "not computed" for the same holding are never shown together.
        /// </para>
        /// </remarks>
        private static void AddAssetConcentration(
            ExplanationBuilder b, IcsAssetChargeResult row, IcsAssetClassificationInput? classification,
            IcsCalculationPackage ics)
        {
            // Every row added below, including those from the group-charge helpers, lands in the
            // concentration section.
            b.Group(
                "Concentration risk",
                "The holding's share of the concentration charge of its connected-counterparty " +
                "group or property group.");

            // A null allocation selects the not-computed branch. Net and group exposure are read
            // here so every later branch can show them.
            var charge = IcsDisplayMask.Value(row, "ConcentrationCharge");
            var netExposure = IcsDisplayMask.Value(row, "ConcentrationNetExposure");
            var groupExposure = IcsDisplayMask.Value(row, "ConcentrationGroupExposure");
            // No allocation and a null result with a reason: exempt or not computed. The
            // two are whatever reason the project stated.
            if (!charge.HasValue)
            {
                // ConcentrationNote keeps only the concentration-related sentences of the coverage
                // note, so unrelated remarks do not become the reason. No group name row is
                // written on this path.
                var why = Reason("Not shown: the concentration calculation is incomplete.",
                    ConcentrationNote(row.CoverageNote));
                Blank(b, "ics.conc.net", "Net concentration exposure", why, new[] { "ConcentrationNetExposure" }, ExplanationFormat.Amount, Regulation.Ics.Concentration);
                Blank(b, "ics.conc.group", "Group exposure", why, new[] { "ConcentrationGroupExposure" }, ExplanationFormat.Amount, Regulation.Ics.Concentration);
                Blank(b, "ics.conc.charge", "Concentration allocation", why, ConcentrationCells, ExplanationFormat.Amount, Regulation.Ics.Concentration);
                b.GroupResult("ics.conc.charge");
                return;
            }
            // When both are set, a non-blank property group wins over the connected counterparty
            // group. That choice also selects the helper and the regulation used later.
            var propertyGroup = !string.IsNullOrWhiteSpace(row.ConcentrationPropertyGroup);
            var name = propertyGroup
                ? row.ConcentrationPropertyGroup
                : row.ConcentrationConnectedGroup;
            // As in the credit section, a non-empty look-through collection marks a fund.
            var isLookThrough = row.LookThroughCharges.Count > 0;

            // A blank group name only suppresses the name row. The allocation rows below are still
            // written.
            if (!string.IsNullOrWhiteSpace(name))
            {
                b.Text(
                    "ics.conc.name",
                    propertyGroup ? "Property group" : "Connected counterparty group",
                    name,
                    propertyGroup
                        ? "ICS asset classifications: ConcentrationPropertyGroup"
                        : "ICS asset classifications: ConnectedCounterpartyGroup (or the asset's issuer group)",
                    propertyGroup ? Regulation.Ics.ConcentrationRealEstate : Regulation.Ics.Concentration);
            }

            // A fund shows summed inputs and no group-charge calculation, since its underlying
            // holdings fall into different groups.
            if (isLookThrough)
            {
                b.Input("ics.conc.net", "Net concentration exposure", netExposure, ExplanationFormat.Amount,
                    "Sum of the owned underlying holdings' exposures (fund look-through table)",
                    Regulation.Ics.LookThrough, null, string.Empty, null,
                    new[] { "ConcentrationNetExposure" });
                b.Input("ics.conc.group", "Group exposure", groupExposure, ExplanationFormat.Amount,
                    "Not used for a fund: each owned holding belongs to its own group",
                    Regulation.Ics.Concentration, null, string.Empty, null,
                    new[] { "ConcentrationGroupExposure" });
                b.Input("ics.conc.charge", "Concentration allocation", charge, ExplanationFormat.Amount,
                    "Sum of the owned underlying holdings' allocations (fund look-through table)",
                    Regulation.Ics.Concentration, null, string.Empty, null,
                    ConcentrationCells);
                b.GroupResult("ics.conc.charge");
                return;
            }

            // An allocation of zero names why it is zero: National Government and
            // flow-through business are excluded, and an item in no group has no exposure.
            var excluded = row.ConcentrationConnectedGroup.EndsWith("excluded", StringComparison.OrdinalIgnoreCase);
            // This branch is taken for a connected group name ending in "excluded" in any letter
            // case, or for a net exposure and charge both exactly zero. A null net exposure never
            // equals zero here. A zero exposure with a non-zero charge goes on to the full
            // derivation.
            if (excluded
                || (netExposure == 0d && charge == 0d))
            {
                // The same detail text is attached to all three rows, so each zero states the same
                // cause.
                var detail = excluded
                    ? "Excluded from asset concentration (national government or flow-through business)"
                    : "No exposure in a concentration group";
                b.Input("ics.conc.net", "Net concentration exposure", netExposure, ExplanationFormat.Amount, detail, Regulation.Ics.Concentration, null, string.Empty, null, new[] { "ConcentrationNetExposure" });
                b.Input("ics.conc.group", "Group exposure", groupExposure, ExplanationFormat.Amount, detail, Regulation.Ics.Concentration, null, string.Empty, null, new[] { "ConcentrationGroupExposure" });
                b.Input("ics.conc.charge", "Concentration allocation", charge, ExplanationFormat.Amount, detail, Regulation.Ics.Concentration, null, string.Empty, null, ConcentrationCells);
                b.GroupResult("ics.conc.charge");
                return;
            }

            // The label reports whether a supplied ConcentrationExposureAmount or the base value
            // less offsets was used. The value always comes from the row.
            b.Input(
                "ics.conc.net",
                "Net concentration exposure",
                netExposure,
                ExplanationFormat.Amount,
                classification is not null && classification.ConcentrationExposureAmount.HasValue
                    ? "ICS asset classifications: ConcentrationExposureAmount (after netting, " +
                      "substitution and haircuts)"
                    : "Base value less any liability offset (indicative until a concentration " +
                      "exposure is supplied)",
                Regulation.Ics.Concentration,
                null,
                string.Empty,
                null,
                new[] { "ConcentrationNetExposure" });

            // Group exposure is the denominator of the allocation formula below. It is also the
            // {0} compared against T in the counterparty group charge.
            b.Input(
                "ics.conc.group",
                "Group exposure",
                groupExposure,
                ExplanationFormat.Amount,
                "Sum of the net exposures of all items in the group",
                Regulation.Ics.Concentration,
                null,
                string.Empty,
                null,
                new[] { "ConcentrationGroupExposure" });

            // The lookup takes the first result whose group name matches by Same, or null when
            // none does. The counterparty helper then blanks the group charge itself.
            if (propertyGroup)
            {
                AddPropertyGroupCharge(
                    b,
                    ics.ConcentrationProperties.FirstOrDefault(x => Same(x.PropertyGroup, name)));
            }
            else
            {
                AddCounterpartyGroupCharge(
                    b,
                    ics,
                    ics.ConcentrationCounterparties.FirstOrDefault(x => Same(x.Group, name)));
            }

            // {0}×{1}÷{2} binds to group charge, net exposure and group exposure. For example,
            // group charge 100,000, item exposure 40m and group exposure 200m give 20,000. The
            // ics.conc.groupcharge row must have been added by the helper just above.
            Derive(b, "ics.conc.charge", "Concentration allocation", charge, "{0}*{1}/{2}",
                new[] { "ics.conc.groupcharge", "ics.conc.net", "ics.conc.group" },
                ExplanationFormat.Amount, "Group charge × item exposure ÷ group exposure",
                "Allocated concentration charge from the ICS calculation",
                propertyGroup ? Regulation.Ics.ConcentrationRealEstate : Regulation.Ics.Concentration,
                ConcentrationCells,
                "An allocation for review only: the concentration charge is calculated for the portfolio.");

            b.GroupResult("ics.conc.charge");
        }


        /// <summary>
        /// <para>
        /// Reduces a concentration outcome note to the clause explaining why the holding
        /// in question was excluded from asset concentration, free of any unrelated note
        /// the project recorded alongside it.
        /// </para>
        /// </summary>
        /// <param name="note">The project's coverage note, possibly several sentences.</param>
        /// <returns>The concentration clauses, or an empty text when none is recorded.</returns>
        private static string ConcentrationNote(string note)
        {
            // The note is split on ". " with empty pieces dropped. Only pieces that mention
            // "concentration" in any case, or contain L2-241 with exact case, are kept, and at
            // most the first two of those.
            var sentences = (note ?? string.Empty)
                .Split(". ", StringSplitOptions.RemoveEmptyEntries)
                .Where(x => x.Contains("concentration", StringComparison.OrdinalIgnoreCase)
                    || x.Contains("L2-241", StringComparison.Ordinal))
                .Take(2)
                .ToList();
            // For example, "Excluded from concentration. FX note. Concentration exempt." keeps the
            // first and third pieces, giving "Excluded from concentration. Concentration exempt."
            // Trailing periods are trimmed and exactly one is re-added; no match gives an empty
            // string.
            return sentences.Count == 0 ? string.Empty : string.Join(". ", sentences).TrimEnd('.') + ".";
        }


        /// <summary>
        /// <para>
        /// Appends the calculation of a connected-counterparty group's concentration
        /// charge, read from the concentration calculation itself.
        /// </para>
        /// </summary>
        /// <param name="b">The explanation being built, in its concentration group.</param>
        /// <param name="ics">The ICS package, for the portfolio-wide equity and credit charges.</param>
        /// <param name="group">The group's result, or <see langword="null"/> when it has none.</param>
        private static void AddCounterpartyGroupCharge(
            ExplanationBuilder b, IcsCalculationPackage ics, IcsConcentrationCounterpartyResult? group)
        {
            // With no group result, only the group charge row is written, blank and with no cells.
            // The allocation formula that follows still refers to this key.
            if (group is null)
            {
                Blank(b, "ics.conc.groupcharge", "Group concentration charge",
                    "The group has no concentration result.", null, ExplanationFormat.Amount,
                    Regulation.Ics.Concentration);
                return;
            }

            // The threshold T and the portfolio-wide charges all come from the package summary, so
            // they are the same for every group.
            var summary = ics.Summary;
            b.Input("ics.conc.t", "Exposure threshold T", summary.ConcentrationExposureThreshold,
                ExplanationFormat.Amount,
                "ICS concentration settings: ExposureThreshold",
                Regulation.Ics.Concentration);
            // Excess is group exposure less T, floored at zero. For example, 150m against T of
            // 100m gives 50m. The figure shown is the group result's ExcessExposure.
            Derive(b, "ics.conc.excess", "Group exposure above T", group.ExcessExposure,
                "MAX(0,{0}-{1})", new[] { "ics.conc.group", "ics.conc.t" }, ExplanationFormat.Amount,
                "Group exposure − T, not below zero", "Excess exposure from the concentration calculation",
                Regulation.Ics.Concentration);

            // The group's own equity and credit charges become {3} and {4} of the group-charge
            // formula.
            b.Input("ics.conc.keqi", "Group equity charge before diversification",
                group.EquityChargeBeforeDiversification, ExplanationFormat.Amount,
                "Sum of the equity charges of the group's items", Regulation.Ics.Concentration);
            b.Input("ics.conc.kcri", "Group credit charge before diversification",
                group.CreditChargeBeforeDiversification, ExplanationFormat.Amount,
                "Sum of the credit charges of the group's items", Regulation.Ics.Concentration);
            // The portfolio equity and credit charges become {5} and {6}, the denominator of the
            // first term.
            b.Input("ics.conc.keq", "Portfolio equity charge before diversification",
                summary.ConcentrationEquityChargeBeforeDiversification, ExplanationFormat.Amount,
                "ICS concentration settings, or the sum of all items' equity charges",
                Regulation.Ics.Concentration);
            b.Input("ics.conc.kcr", "Portfolio credit charge before diversification",
                summary.ConcentrationCreditChargeBeforeDiversification, ExplanationFormat.Amount,
                "ICS concentration settings, or the sum of all credit charges",
                Regulation.Ics.Concentration);

            // The sum is recomputed here from all counterparty results with NetExposure strictly
            // above T. A group exactly at T is left out. The sum is {7}, which shares f × T among
            // the groups above the threshold.
            var sumExcess = ics.ConcentrationCounterparties
                .Where(x => x.NetExposure > summary.ConcentrationExposureThreshold)
                .Sum(x => x.ExcessExposure);
            b.Input("ics.conc.sumexcess", "Sum of all groups' exposure above T", sumExcess,
                ExplanationFormat.Amount,
                "Concentration results: all connected-counterparty groups above the threshold",
                Regulation.Ics.Concentration);

            // A group above T gets 0.71656 × excess × (0.95 × keqi + kcri) ÷ (0.95 × keq + kcr)
            // plus 0.71656 × T × excess ÷ sumexcess, and 0 otherwise. Example: excess 50, keqi 10,
            // kcri 5, keq 100, kcr 50, T 100, sumexcess 200 gives 3.5828 + 17.914 = 21.4968.
            Derive(b, "ics.conc.groupcharge", "Group concentration charge", group.AllocatedCharge,
                "IF({0}>{1},0.71656*{2}*(0.95*{3}+{4})/(0.95*{5}+{6})+0.71656*{1}*{2}/{7},0)",
                new[]
                {
                    "ics.conc.group", "ics.conc.t", "ics.conc.excess", "ics.conc.keqi",
                    "ics.conc.kcri", "ics.conc.keq", "ics.conc.kcr", "ics.conc.sumexcess"
                },
                ExplanationFormat.Amount,
                "f × excess × (d × group equity + group credit) ÷ (d × portfolio equity + portfolio credit) + share of f × T (f = 71.656%, d = 95%)",
                "Group charge from the concentration calculation",
                Regulation.Ics.Concentration);
        }
    }
}
