/*
 * Builds the explanation of ICS charges for derivatives and securities financing transactions by
 * adding input and derived entries to an ExplanationBuilder, grouped by risk. Each derived entry
 * carries a formula template whose placeholders {0}, {1}, … refer, in order, to the ids of entries
 * added earlier, so an input must be added before any Derive that names it. AddDerivativeCredit
 * picks one of three exposure breakdowns from the figures present in the credit audit, then adds
 * the factor and the charge, and appends the credit engine's workpaper through BusinessCopy when
 * the snapshot has one. AddDerivativeConcentration rebuilds the pro-rata allocation over
 * connected-counterparty groups. SftSection builds a whole section for a transaction and returns
 * it as Partial, because its currency, concentration and total entries are always left blank.
 */
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explains ICS element values with the same structure as Solvency II elements: the
/// inputs, the formula with its measured values, and the regulatory reference.
/// </summary>
public sealed partial class IcsExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Adds the derivative's credit charge: the credit-equivalent exposure (replacement
    /// cost plus potential future exposure, less recognised collateral where the contract
    /// is collateralised; the reference notional for sold credit protection), the
    /// counterparty's exposure class, rating category and maturity band, the credit
    /// factor, and the credit engine's calculation record when the snapshot holds one.
    /// </summary>
    private static void AddDerivativeCredit(
        ExplanationBuilder b,
        IcsDerivativeChargeResult row,
        DerivativeInput? input,
        ExplanationContext context)
    {
        // The credit audit row supplies every figure below; the displayed values come from the
        // display mask, not from the audit.
        var a = row.CreditAudit;
        b.Group("Credit risk (counterparty)", "Credit-equivalent exposure to the counterparty multiplied by the ICS credit factor.");
        // The source column is left empty when the audit has no source, rather than showing a
        // blank Brief result.
        b.Text("ics.cr.method", "Method", Plain(a.Method), string.IsNullOrWhiteSpace(a.Source) ? string.Empty : Brief(a.Source), Regulation.Ics.DerivativeCredit);

        // A null here means the credit charge is not to be displayed, and the section then falls
        // back to blank entries only.
        var charge = IcsDisplayMask.Value(row, nameof(IcsDerivativeChargeResult.DisplayCreditCharge));

        if (charge == null)
        {
            // Available separates an incomplete calculation from one that produced nothing; the
            // audit note is added to either message.
            var reason = Reason(a.Available ? "Not shown: the credit calculation for this contract is incomplete." : "Not available: no credit charge could be calculated for this contract.", a.Note);
            Blank(b, "ics.cr.cea", "Credit-equivalent exposure", reason, new[] { "CreditAudit.CreditEquivalentAmount" }, ExplanationFormat.Amount, Regulation.Ics.DerivativeCredit);
            Blank(b, "ics.cr.charge", "Credit charge", reason, CreditChargeCells, ExplanationFormat.Amount, Regulation.Ics.DerivativeCredit);
            // The group result still points at the charge entry, so the blank charge is the result
            // the group shows.
            b.GroupResult("ics.cr.charge");
            return;
        }

        // Ordinal prefix match on the method text: only a method that starts with exactly this
        // casing is treated as sold protection.
        var soldProtection = a.Method.StartsWith("Sold credit protection", StringComparison.Ordinal);
        var soldProtectionBaseWording = soldProtection
            ? "Protection notional converted to the reporting currency"
            : "Contract notional converted to the reporting currency (the larger leg for a swap)";
        // Effective notional settings on the derivative input take precedence in the wording. The
        // input may be null, in which case the sold-protection or contract-notional wording is
        // used.
        var baseWording = input?.IcsCredit.EffectiveNotionalBase is not null
            ? "Derivative ICS credit settings: effective notional in the reporting currency"
            : soldProtectionBaseWording;
        // Masked independently of the charge, so the exposure may be null even when the charge is
        // shown.
        var cea = IcsDisplayMask.Value(row, nameof(IcsDerivativeChargeResult.CreditAudit) + "." + nameof(IcsDerivativeCreditAuditRow.CreditEquivalentAmount));
        // The full replacement cost plus PFE breakdown needs all four audit figures and a contract
        // that is not sold protection. Otherwise the notional-only or the bare-exposure branch
        // below is used.
        if (!soldProtection &&
            a.ReplacementCost is {} replacementCost &&
            a.PotentialFutureExposure is {} potentialFutureExposure &&
            a.AddOnFactor is {} addOnFactor &&
            a.EffectiveNotionalBase is {} effectiveNotionalBase)
        {
            // The formula refers to the "ics.base" entry, so the base value must already be in the
            // builder when this method runs. A base value of −50 gives a replacement cost of 0.
            Derive(b, "ics.cr.rc", "Replacement cost", replacementCost, "MAX(0,{0})", new[] { "ics.base" }, ExplanationFormat.Amount, "Positive market value of the contract, otherwise zero", "Replacement cost from the ICS credit calculation", Regulation.Ics.DerivativeCredit);
            b.Input("ics.cr.notional", "Effective notional", effectiveNotionalBase, ExplanationFormat.Amount, baseWording, Regulation.Ics.DerivativeCredit);
            // A blank add-on category falls back to the word "this"; otherwise the category is
            // lowercased into the description.
            var addOnCategoryWording = string.IsNullOrWhiteSpace(a.AddOnCategory) ? "this" : a.AddOnCategory.ToLowerInvariant();
            b.Input("ics.cr.addon", "Add-on factor", addOnFactor, ExplanationFormat.Percent, "Current exposure method add-on for " + addOnCategoryWording + " contracts by remaining maturity (up to 1 year, 1 to 5 years, over 5 years)", Regulation.Ics.DerivativeCredit);
            // For example, an effective notional of 10,000,000 and an add-on of 0.5% give a
            // potential future exposure of 50,000.
            Derive(b, "ics.cr.pfe", "Potential future exposure", potentialFutureExposure, "{0}*{1}", new[] { "ics.cr.notional", "ics.cr.addon" }, ExplanationFormat.Amount, "Effective notional × add-on factor", "Potential future exposure from the ICS credit calculation", Regulation.Ics.DerivativeCredit);
            if (a.RecognisedCollateral is { } recognisedCollateral &&
                a.CollateralValue is { } collateralValue &&
                a.CollateralHaircut is { } collateralHaircut)
            {
                // A collateralised derivative: the gross exposure and the
                // recognised collateral are shown, because the credit charge is
                // computed on their difference.
                Derive(b, "ics.cr.gross", "Gross credit-equivalent exposure", a.GrossCreditEquivalentAmount, "{0}+{1}", new[] { "ics.cr.rc", "ics.cr.pfe" }, ExplanationFormat.Amount, "Replacement cost + potential future exposure", "Gross credit-equivalent exposure from the ICS credit calculation", Regulation.Ics.DerivativeCredit);
                // Collateral entries cite the credit mitigation reference rather than the
                // derivative credit one.
                b.Input("ics.cr.coll", "Collateral value", collateralValue, ExplanationFormat.Amount, "Derivative ICS credit settings: collateral value (eligibility confirmed)", Regulation.Ics.CreditMitigation);
                b.Input("ics.cr.haircut", "Collateral haircut", collateralHaircut, ExplanationFormat.Percent, "Derivative ICS credit settings: haircut", Regulation.Ics.CreditMitigation);
                Derive(b, "ics.cr.recognised", "Recognised collateral", recognisedCollateral, "{0}*(1-{1})", new[] { "ics.cr.coll", "ics.cr.haircut" }, ExplanationFormat.Amount, "Collateral value × (1 − haircut)", "Recognised collateral from the ICS credit calculation", Regulation.Ics.CreditMitigation);
                // For example, a gross exposure of 150, collateral of 100 and a 20% haircut give
                // recognised collateral of 80 and an exposure of 70; recognised collateral of 200
                // would floor the exposure at 0.
                Derive(b, "ics.cr.cea", "Credit-equivalent exposure", cea, "MAX(0,{0}-{1})", new[] { "ics.cr.gross", "ics.cr.recognised" }, ExplanationFormat.Amount, "Gross exposure − recognised collateral, not below zero", "Credit-equivalent exposure from the ICS credit calculation", Regulation.Ics.CreditMitigation,
                    cells: new[] { "CreditAudit.CreditEquivalentAmount" },
                    note: "No netting or clearing relief is applied.");
            }
            else
            {
                // An uncollateralised derivative: gross exposure = replacement
                // cost + PFE, and there is no recognised collateral to deduct.
                Derive(b, "ics.cr.cea", "Credit-equivalent exposure", cea, "{0}+{1}", new[] { "ics.cr.rc", "ics.cr.pfe" }, ExplanationFormat.Amount, "Replacement cost + potential future exposure", "Credit-equivalent exposure from the ICS credit calculation", Regulation.Ics.DerivativeCredit,
                    cells: new[] { "CreditAudit.CreditEquivalentAmount" },
                    note: "Gross exposure: no netting, collateral or clearing relief is applied.");
            }
        }
        else if (a.EffectiveNotionalBase is { } notionalBase)
        {
            // Sold credit protection, or a contract without replacement cost and
            // add-on figures: the credit-equivalent exposure is the notional itself.
            b.Input("ics.cr.notional", soldProtection ? "Reference notional" : "Effective notional", notionalBase, ExplanationFormat.Amount, baseWording, soldProtection ? Regulation.Ics.SoldProtection : Regulation.Ics.DerivativeCredit);
            // The derived exposure equals its single input, the notional; the description and the
            // reference switch to the sold-protection wording when the method marks the contract
            // as sold protection.
            Derive(b, "ics.cr.cea", "Credit-equivalent exposure", cea, "{0}", new[] { "ics.cr.notional" }, ExplanationFormat.Amount, soldProtection ? "Full reference notional (sold protection is a direct credit substitute)" : "Effective notional", "Credit-equivalent exposure from the ICS credit calculation", soldProtection ? Regulation.Ics.SoldProtection : Regulation.Ics.DerivativeCredit,
                cells: new[] { "CreditAudit.CreditEquivalentAmount" });
        }
        else
        {
            // With no notional figure the exposure is shown as a plain input, with no formula
            // behind it.
            b.Input("ics.cr.cea", "Credit-equivalent exposure", cea, ExplanationFormat.Amount, "Credit-equivalent exposure from the ICS credit calculation", Regulation.Ics.DerivativeCredit, cells: new[] { "CreditAudit.CreditEquivalentAmount" });
        }

        // Maturity is shown only when the audit has it; a blank basis defaults to remaining
        // contractual maturity.
        if (a.EffectiveMaturityYears is {} maturityYears)
            b.Input("ics.cr.maturity", "Effective maturity", maturityYears, ExplanationFormat.Years, string.IsNullOrWhiteSpace(a.MaturityBasis) ? "Remaining contractual maturity" : Plain(a.MaturityBasis), Regulation.Ics.CreditMaturity);

        // The counterparty group, trimmed, is cited as the source when present; otherwise the
        // derivative's credit settings are.
        var counterparty = string.IsNullOrWhiteSpace(a.CounterpartyGroup) ? "Derivative ICS credit settings" : $"Counterparty group {a.CounterpartyGroup.Trim()}";
        b.Text("ics.cr.cpclass", "Counterparty credit exposure class", Plain(a.ExposureClass), counterparty, Regulation.Ics.Credit);
        // A rating category of 3 is shown as "RC3", formatted with the invariant culture; a
        // missing category reads "Unrated".
        b.Text("ics.cr.cprating", "Counterparty ICS rating category", a.RatingCategory is {} ratingCategory ? $"RC{ratingCategory.ToString(Invariant)}" : "Unrated", counterparty, Regulation.Ics.Rating);
        b.Text("ics.cr.band", "Maturity band", BandWords(a.MaturityBand), "", Regulation.Ics.CreditMaturity);
        // The charge cites the sold-protection reference for sold protection and the factor table
        // otherwise, while the factor entry below always cites the factor table.
        var factorReference = soldProtection ? Regulation.Ics.SoldProtection : Regulation.Ics.CreditFactorTable(a.FactorReference);
        // The description names the table citation followed by the lowercased exposure class,
        // rating category and maturity band, so it reads as the lookup key used for the factor.
        b.Input("ics.cr.factor", "Credit factor", a.Factor, ExplanationFormat.Percent, $"{Regulation.Ics.CreditFactorTable(a.FactorReference).Citation}: {Plain(a.ExposureClass).ToLowerInvariant()}, {(a.RatingCategory is {} rc ? $"RC{rc.ToString(Invariant)}" : "unrated")}, {BandWords(a.MaturityBand).ToLowerInvariant()}", Regulation.Ics.CreditFactorTable(a.FactorReference));
        // For example, an exposure of 70 and a factor of 4% give a credit charge of 2.8.
        Derive(b, "ics.cr.charge", "Credit charge", charge, "{0}*{1}", new[] { "ics.cr.cea", "ics.cr.factor" }, ExplanationFormat.Amount, "Credit-equivalent exposure × factor", "Credit charge from the ICS credit calculation", factorReference, CreditChargeCells, "Gross charge before portfolio diversification; no netting with other contracts.");
        b.GroupResult("ics.cr.charge");

        // The snapshot may be absent, in which case no calculation record is added.
        var workpaper = context.Snapshot?.IcsCreditWorkpaper;
        // The property pattern also rejects a null workpaper, so an empty or missing workpaper
        // adds nothing.
        if (workpaper is { Nodes.Count: > 0 })
        {
            // A null copy means the source nodes could not be rebuilt, and the record group is
            // then left out entirely instead of being shown half built.
            var business = BusinessCopy(workpaper);
            if (business is not null)
            {
                // Snapshot is non-null here because the workpaper was read from it. Step ids are
                // prefixed "ics.cem." so they do not collide with the "ics.cr." entries above.
                b.Group("Credit calculation record", Plain(context.Snapshot!.IcsCreditEvidenceNote));
                WorkpaperSteps.AddTo(b, business, "ics.cem.", Regulation.Ics.DerivativeCredit);
            }
        }
    }

    /// <summary>A presentation copy of a credit engine workpaper: each node's
    /// plain label (or "Value"), native value, expression with its inputs, unit and
    /// source. Null when the source workpaper cannot be copied.</summary>
    private static CalculationWorkpaper? BusinessCopy(CalculationWorkpaper source)
    {
        // Only argument and format errors raised while copying are caught; any other exception
        // propagates to the caller.
        try
        {
            var copy = new CalculationWorkpaper();
            foreach (var node in source.Nodes)
            {
                // An empty plain label is replaced by "Value" so every copied node has a visible
                // name.
                var label = Plain(node.Label);
                if (label.Length == 0) label = "Value";
                var origin = Plain(node.Source);
                // A node without an expression is copied as an input; one with an expression is
                // copied as a step with its inputs, in their original order.
                if (node.Expression is null)
                    copy.Input(label, node.NativeValue, node.Unit, origin);
                else
                    copy.Step(label, node.NativeValue, node.Expression, node.Inputs.ToArray(), node.Unit, origin);
            }
            return copy;
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            // The partly filled copy is discarded.
            return null;
        }
    }

    /// <summary>
    /// Adds the derivative's concentration allocation: each connected-counterparty
    /// group named in this contract's ICS concentration exposure rows contributes its
    /// group concentration charge, allocated to the contract pro rata by exposure
    /// within the group. With no rows, more than five rows or an unknown group only
    /// the allocated amount is shown.
    /// </summary>
    private static void AddDerivativeConcentration(
        ExplanationBuilder b,
        IcsDerivativeChargeResult row,
        IcsCalculationPackage ics,
        ExplanationContext context)
    {
        b.Group("Concentration risk", "The contract's share of the concentration charge of the counterparty groups named in its concentration exposure rows.");
        // A null masked charge means the allocation is not displayed, so only a blank entry with
        // the coverage note is added.
        var conc = IcsDisplayMask.Value(row, nameof(IcsDerivativeChargeResult.ConcentrationCharge));
        if (conc == null)
        {
            Blank(b, "ics.conc.charge", "Concentration allocation", Reason("Not shown: the contract's ICS calculation is incomplete.", FirstSentences(row.CoverageNote)), ConcentrationCells, ExplanationFormat.Amount, Regulation.Ics.Concentration);
            b.GroupResult("ics.conc.charge");
            return;
        }
        // Keeps only this derivative's complete, sourced rows with a finite positive net exposure,
        // excluding national government, central counterparty, policyholder flow-through and real
        // estate exposures.
        var exposures = context.Run.IcsConcentrationExposures
            .Where(x => x.ExposureType.Equals("Derivative", StringComparison.OrdinalIgnoreCase) &&
                        Same(x.RecordId, row.DerivativeId) &&
                        x.IsComplete && !string.IsNullOrWhiteSpace(x.Source) && !x.IsNationalGovernment &&
                        !x.IsCentralCounterparty && !x.IsPolicyholderFlowThroughExcluded && !x.IsRealEstate &&
                        double.IsFinite(x.NetExposureAmount) && x.NetExposureAmount > 0d)
            .ToList();
        // Groups are matched by index to the exposure rows. A row whose group name matches no
        // counterparty group yields null, and with duplicate names the first match is used.
        var groups = exposures
            .Select(x => ics.ConcentrationCounterparties.FirstOrDefault(g => Same(g.Group, x.ConnectedCounterpartyGroup)))
            .ToList();
        // The itemised formula is built only for one to five rows whose groups were all found;
        // every other case shows the allocated amount alone.
        if (exposures.Count == 0 || exposures.Count > 5 || groups.Any(x => x == null))
        {
            b.Input("ics.conc.charge", "Concentration allocation", conc, ExplanationFormat.Amount, exposures.Count == 0 ? "No concentration exposure row for this contract: nothing is allocated" : "Share of the connected-group concentration charges for the contract's concentration exposure rows", Regulation.Ics.Concentration, cells: ConcentrationCells);
            b.GroupResult("ics.conc.charge");
            return;
        }

        var inputs = new List<string>();
        for (var i = 0; i < exposures.Count; i++)
        {
            // Not null, because the earlier check returned when any group was missing.
            var group = groups[i]!;
            // Each row contributes three inputs in a fixed order (group charge, contract exposure,
            // group exposure), which the expression below relies on.
            inputs.Add(b.Input($"ics.conc.charge.{i}", $"Concentration charge of group {group.Group}", group.AllocatedCharge, ExplanationFormat.Amount, "Concentration results: connected-counterparty group charge", Regulation.Ics.Concentration));
            inputs.Add(b.Input($"ics.conc.exposure.{i}", $"Contract exposure in group {group.Group}", exposures[i].NetExposureAmount, ExplanationFormat.Amount, "ICS concentration exposures: NetExposureAmount", Regulation.Ics.Concentration));
            inputs.Add(b.Input($"ics.conc.group.{i}", $"Exposure of group {group.Group}", group.NetExposure, ExplanationFormat.Amount, "Sum of the net exposures of all items in the group", Regulation.Ics.Concentration));
        }
        // For two rows this builds "{0}*{1}/{2}+{3}*{4}/{5}"; the tripled braces emit literal
        // braces around each index. For example, a group charge of 120, contract exposure of 30
        // and group exposure of 200 give 18.
        var expression = string.Join("+", Enumerable.Range(0, exposures.Count).Select(i => $"{{{3 * i}}}*{{{3 * i + 1}}}/{{{3 * i + 2}}}"));
        // The allocated figure shown is the masked value; the formula documents how it is made up
        // rather than recomputing it here.
        Derive(b, "ics.conc.charge", "Concentration allocation", conc, expression, inputs, ExplanationFormat.Amount, "Group charge × contract exposure ÷ group exposure, for each group", "Allocated concentration charge from the ICS calculation", Regulation.Ics.Concentration, ConcentrationCells, "An allocation for review only: the concentration charge is calculated for the portfolio.");
        b.GroupResult("ics.conc.charge");
    }

    /// <summary>
    /// The ICS item breakdown for a securities financing transaction: its base value,
    /// an approximate interest rate charge (base value × remaining term × rate change
    /// per scenario), its credit section, and the currency, concentration and total
    /// figures, which are not reported item by item.
    /// </summary>
    private static ExplanationSection SftSection(IcsSftChargeResult row, ExplanationContext context)
    {
        // Unlike the derivative helpers, this method creates its own builder and returns a
        // finished section.
        var b = NewBuilder(context);
        // Assumes the ICS results are present whenever an SFT section is requested.
        var ics = context.Results.InsuranceCapitalStandard!;
        // The transaction may not be found; its currency then shows as empty in the rate-change
        // wording.
        var transaction = context.Run.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.Id, row.TransactionId));

        b.Group("Transaction", "The transaction's base value is its carrying value in the reporting currency.");
        b.Input("ics.base", "Base value", IcsDisplayMask.Value(row, nameof(IcsSftChargeResult.BaseValue)), ExplanationFormat.Amount, $"Valuation of the transaction in {b.Currency} (Securities financing tab)", Regulation.Ics.Mav, cells: new[] { nameof(IcsSftChargeResult.BaseValue) });

        b.Group("Interest rate risk", "Approximation: base value × remaining term × change in the ICS risk-free rate at that term.");
        // A duration is present only when an approximation could be made; all three scenario rate
        // changes are then listed.
        if (row.InterestDurationYears is {} duration)
        {
            b.Input("ics.sft.duration", "Remaining term", duration, ExplanationFormat.Years, "(Expected maturity date − valuation date) ÷ 365.25, at least one day", Regulation.Ics.InterestRevaluation);
            var deltaWording = $"ICS scenario risk-free rate − ICS base risk-free rate at the remaining term ({(transaction?.Currency ?? string.Empty).Trim().ToUpperInvariant()})";
            b.Input("ics.sft.mr.delta", "Rate change: mean reversion", row.MeanRateDelta, ExplanationFormat.Rate, deltaWording, Regulation.Ics.InterestRevaluation);
            b.Input("ics.sft.up.delta", "Rate change: level up", row.UpRateDelta, ExplanationFormat.Rate, deltaWording, Regulation.Ics.InterestRevaluation);
            b.Input("ics.sft.down.delta", "Rate change: level down", row.DownRateDelta, ExplanationFormat.Rate, deltaWording, Regulation.Ics.InterestRevaluation);
        }
        else
        {
            // When the duration is missing, the entry is marked not applicable, so the signed-loss
            // formulas below are not added.
            b.NotApplicable("ics.sft.duration", "Remaining term", "The ICS risk-free interest rate curves for this currency are missing, so no approximation was made.", ExplanationFormat.Years, Regulation.Ics.InterestRevaluation);
        }
        // Both a displayed charge and a duration are required, since each signed loss refers to
        // the duration entry.
        if (IcsDisplayMask.Value(row, nameof(IcsSftChargeResult.InterestRateCharge)) is {} interestCharge && row.InterestDurationYears is not null)
        {
            // For example, a base value of 1,000,000, a term of 2 years and a rate change of 0.005
            // give a signed loss of 10,000.
            Derive(b, "ics.sft.mr.signed", "Signed mean-reversion loss", row.SignedMeanLoss, "{0}*{1}*{2}", new[] { "ics.base", "ics.sft.duration", "ics.sft.mr.delta" }, ExplanationFormat.Amount, "Base value × remaining term × rate change", "Approximate loss from the ICS calculation", Regulation.Ics.InterestRevaluation);
            Derive(b, "ics.sft.up.signed", "Signed level-up loss", row.SignedUpLoss, "{0}*{1}*{2}", new[] { "ics.base", "ics.sft.duration", "ics.sft.up.delta" }, ExplanationFormat.Amount, "Base value × remaining term × rate change", "Approximate loss from the ICS calculation", Regulation.Ics.InterestRevaluation);
            Derive(b, "ics.sft.down.signed", "Signed level-down loss", row.SignedDownLoss, "{0}*{1}*{2}", new[] { "ics.base", "ics.sft.duration", "ics.sft.down.delta" }, ExplanationFormat.Amount, "Base value × remaining term × rate change", "Approximate loss from the ICS calculation", Regulation.Ics.InterestRevaluation);
            // A negative signed loss, where the scenario is a gain, is floored to a loss of 0.
            Derive(b, "ics.ir.mr", "Mean-reversion loss", IcsDisplayMask.Value(row, nameof(IcsSftChargeResult.InterestMeanReversionLoss)), "MAX(0,{0})", new[] { "ics.sft.mr.signed" }, ExplanationFormat.Amount, "Signed loss, not below zero", "Scenario loss from the ICS calculation", Regulation.Ics.InterestRevaluation, new[] { nameof(IcsSftChargeResult.InterestMeanReversionLoss) });
            Derive(b, "ics.ir.up", "Level-up loss", IcsDisplayMask.Value(row, nameof(IcsSftChargeResult.InterestUpLoss)), "MAX(0,{0})", new[] { "ics.sft.up.signed" }, ExplanationFormat.Amount, "Signed loss, not below zero", "Scenario loss from the ICS calculation", Regulation.Ics.InterestRevaluation, new[] { nameof(IcsSftChargeResult.InterestUpLoss) });
            Derive(b, "ics.ir.down", "Level-down loss", IcsDisplayMask.Value(row, nameof(IcsSftChargeResult.InterestDownLoss)), "MAX(0,{0})", new[] { "ics.sft.down.signed" }, ExplanationFormat.Amount, "Signed loss, not below zero", "Scenario loss from the ICS calculation", Regulation.Ics.InterestRevaluation, new[] { nameof(IcsSftChargeResult.InterestDownLoss) });
            // The charge is the largest floored loss: losses of 0, 10,000 and 4,000 give a charge
            // of 10,000.
            Derive(b, "ics.ir.charge", "Interest rate charge", interestCharge, "MAX({0},{1},{2})", new[] { "ics.ir.mr", "ics.ir.up", "ics.ir.down" }, ExplanationFormat.Amount, "Largest of the three scenario losses", "Item interest rate charge", Regulation.Ics.InterestRevaluation, new[] { nameof(IcsSftChargeResult.InterestRateCharge) });
            b.GroupResult("ics.ir.charge");
        }
        else
        {
            // The reason given depends on whether curves were available: an approximation that is
            // withheld, or no rate curves at all.
            BlankInterest(b, row.InterestAvailable
                ? "Not shown: the interest figure for a securities financing transaction is only an approximation (base value × remaining term × rate change), and the transaction's collateral and credit treatment is not calculated."
                : "Not available: the ICS risk-free interest rate curves for this currency are missing.", true);
        }

        // The credit section sits between interest and the other risks, matching the derivative
        // layout.
        AddSftCredit(b, row);

        b.Group("Other risks", "Currency and concentration of the transaction.");
        // Currency and concentration are always blank for these transactions, whatever the row
        // holds.
        Blank(b, "ics.fx.charge", "Currency charge", "Not shown: the currency, credit, collateral and concentration treatment of securities financing transactions needs a separately supplied ICS calculation.", new[] { nameof(IcsSftChargeResult.CurrencyCharge) }, ExplanationFormat.Amount, Regulation.Ics.Currency);
        Blank(b, "ics.conc.charge", "Concentration allocation", "Not shown: the currency, credit, collateral and concentration treatment of securities financing transactions needs a separately supplied ICS calculation.", new[] { nameof(IcsSftChargeResult.ConcentrationCharge) }, ExplanationFormat.Amount, Regulation.Ics.Concentration);

        b.Group("Item total", "Sum of the transaction's ICS charges before portfolio diversification.");
        // The total is always blank, so the headline below points to an entry without a value.
        Blank(b, "ics.total", "Item total before diversification", "Not shown until the transaction's credit, collateral and concentration treatment is calculated.", new[] { nameof(IcsSftChargeResult.TotalUndiversifiedCharge), nameof(IcsSftChargeResult.DisplayTotal) }, ExplanationFormat.Amount, Regulation.Ics.Pcr);
        AddIssues(b, ics, row.TransactionId);
        b.Headline("ics.total");
        // A blank transaction name falls back to the transaction id.
        var name = string.IsNullOrWhiteSpace(row.TransactionName) ? row.TransactionId : row.TransactionName!;
        // The summary mentions the credit charge only when its masked value is displayable, and
        // formats it with the builder's currency.
        b.Summary(IcsDisplayMask.Value(row, nameof(IcsSftChargeResult.DisplayCreditCharge)) is { } creditCharge
            ? $"ICS view of {name}: the base value and the credit charge from the transaction's ICS credit inputs ({Money(creditCharge)} {b.Currency}) are shown; its interest rate figure is an approximation and its currency and concentration treatment needs a separately supplied calculation, so its total is not reported item by item."
            : $"ICS view of {name}: the base value is shown; its interest rate figure is an approximation and its credit, collateral and concentration treatment needs a separately supplied calculation, so its charges are not reported item by item.");
        // Partial, because currency, concentration and the total are never filled in.
        return b.Build(ExplanationStatus.Partial);
    }
}
