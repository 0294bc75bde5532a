/*
 * Computes the operational risk module from per-region exposure rows. Each row gets a stand-alone
 * charge from the calibration formula, floored at zero, or zero when any of its exposures is
 * invalid. The formula is then applied once to the summed exposures of the valid rows. With more
 * than one row, that aggregate replaces the stand-alone amounts, split pro rata. Status and note
 * flag unsourced or invalid rows and bad region structure, and a governed total override can
 * replace the result at the end.
 */
using MimeNo.Models;
using System.Collections.ObjectModel;
using System.Linq;

namespace MimeNo.Engine.Ics;

public static class IcsOperationalRiskCalculator
{
    /// <summary>
    /// Calculates the ICS operational-risk charge with the Table 33 formula.
    /// Each row gets a stand-alone charge; the formula is then applied once to the
    /// summed exposures of all valid rows, and with several rows that aggregate charge
    /// is allocated to the rows in proportion to their stand-alone charges.
    /// Several rows must name distinct regions/portfolios and none may name Total.
    /// </summary>
    public static IcsModuleResult Calculate(RunModel run)
    {
        // The override is read first but only applied at the end, after status and components are
        // built.
        var totalOverride = IcsGovernedInputs.Total(run, "Operational");
        var engineComponents = run.IcsOperationalRiskInputs
            .Select(input =>
            {
                var inputsAreValid = HasValidExposures(input);
                var engineCharge = inputsAreValid
                    ? Math.Max(0, IcsCalibration2024.OperationalRisk(input))
                    : 0;
                // Component Exposure sums only current-year premiums and current estimates.
                // Prior-year premiums feed the formula but are not shown here.
                return new IcsChargeComponentResult
                {
                    Key = input.Region,
                    Label = string.IsNullOrWhiteSpace(input.Region) ? "Operational risk exposure" : input.Region,
                    Exposure = inputsAreValid
                        ? input.NonLifeGrossWrittenPremiumCurrent
                          + input.NonLifeGrossCurrentEstimate
                          + input.LifeRiskGrossWrittenPremiumCurrent
                          + input.LifeRiskGrossCurrentEstimate
                          + input.LifeNonRiskGrossCurrentEstimate
                        : 0,
                    Amount = engineCharge,
                    Source = string.IsNullOrWhiteSpace(input.Source)
                        ? "IAIS Insurance Capital Standard — Level 1 and Level 2 texts (December 2024)"
                        : input.Source,
                    Note = inputsAreValid
                        ? input.Note
                        : Append(input.Note, "Every current/prior-year premium and current-estimate exposure must be finite and non-negative.")
                };
            })
            .ToList();

        // Invalid rows are excluded from the aggregate entirely rather than contributing zeros
        // alongside partial values.
        var validInputs = run.IcsOperationalRiskInputs.Where(HasValidExposures).ToList();
        // Multiple rows are treated as distinct portfolios/regions. Table 33 is
        // applied once to the summed exposure totals, then allocated to the rows
        // in proportion to their stand-alone charges.
        var aggregate = new IcsOperationalRiskInput
        {
            Region = "IAIG total",
            NonLifeGrossWrittenPremiumCurrent = validInputs.Sum(x => x.NonLifeGrossWrittenPremiumCurrent),
            NonLifeGrossWrittenPremiumPrior = validInputs.Sum(x => x.NonLifeGrossWrittenPremiumPrior),
            NonLifeGrossCurrentEstimate = validInputs.Sum(x => x.NonLifeGrossCurrentEstimate),
            LifeRiskGrossWrittenPremiumCurrent = validInputs.Sum(x => x.LifeRiskGrossWrittenPremiumCurrent),
            LifeRiskGrossWrittenPremiumPrior = validInputs.Sum(x => x.LifeRiskGrossWrittenPremiumPrior),
            LifeRiskGrossCurrentEstimate = validInputs.Sum(x => x.LifeRiskGrossCurrentEstimate),
            LifeNonRiskGrossCurrentEstimate = validInputs.Sum(x => x.LifeNonRiskGrossCurrentEstimate)
        };
        // With no valid rows the aggregate charge is 0, even if rows were supplied.
        var charge = validInputs.Count == 0
            ? 0
            : Math.Max(0, IcsCalibration2024.OperationalRisk(aggregate));
        // This total is taken from the stand-alone amounts before the loop overwrites them;
        // invalid rows add 0.
        var componentTotal = engineComponents.Sum(x => x.Amount);
        // A single row keeps its stand-alone charge. With stand-alone 30 and 10 and aggregate 36,
        // the rows become 27 and 9.
        if (engineComponents.Count > 1)
            foreach (var component in engineComponents)
            {
                var standAlone = component.Amount;
                // The threshold avoids dividing by zero. If all stand-alone charges are near zero,
                // each component gets 0 while the module Amount still carries the aggregate
                // charge.
                component.Amount = componentTotal > 1e-12 ? charge * standAlone / componentTotal : 0;
                component.Note = Append(component.Note,
                    $"Allocated share of the IAIG-level Table 33 charge (stand-alone {standAlone:N0}).");
            }
        // Structure is only checked across all supplied rows, including invalid ones.
        var structureValid = HasValidStructure(run.IcsOperationalRiskInputs);
        // With zero rows the Amount is 0 and the status is NotCalculated. One unsourced or invalid
        // row makes the whole module Partial.
        var module = new IcsModuleResult
        {
            Key = "Operational",
            Label = "Operational risk",
            Amount = engineComponents.Count > 1 ? charge : engineComponents.Sum(x => x.Amount),
            Status = engineComponents.Count == 0
                ? IcsCalculationStatus.NotCalculated
                : !structureValid
                  || !run.IcsOperationalRiskInputs.All(x => !string.IsNullOrWhiteSpace(x.Source) && HasValidExposures(x))
                  || !engineComponents.All(x => double.IsFinite(x.Amount))
                    ? IcsCalculationStatus.Partial
                    : IcsCalculationStatus.Complete,
            Method = "Adopted Table 33 premium/current-estimate and excess-growth formula",
            Source = "IAIS Insurance Capital Standard — Level 1 and Level 2 texts (December 2024)",
            Note = engineComponents.Count > 0 && structureValid
                   && run.IcsOperationalRiskInputs.All(x => !string.IsNullOrWhiteSpace(x.Source) && HasValidExposures(x))
                ? "Each supplied row is treated as a complete, sourced region/portfolio exposure set."
                : engineComponents.Count == 0
                    ? "Current/prior-year GWP and gross current-estimate inputs are required; no zero is inferred."
                    : "One or more operational exposure rows lacks source/finite inputs, or global/region rows are duplicated or mixed.",
            Components = engineComponents
        };

        // The override step receives the fully built module, including its status and components.
        return IcsGovernedInputs.ApplyTotalOverride(module, totalOverride);
    }

    /// <summary>
    /// All seven fields, prior-year premiums included, must be finite and at least zero; NaN or
    /// infinity fails.
    /// </summary>
    private static bool HasValidExposures(IcsOperationalRiskInput input) =>
        new[]
        {
            input.NonLifeGrossWrittenPremiumCurrent,
            input.NonLifeGrossWrittenPremiumPrior,
            input.NonLifeGrossCurrentEstimate,
            input.LifeRiskGrossWrittenPremiumCurrent,
            input.LifeRiskGrossWrittenPremiumPrior,
            input.LifeRiskGrossCurrentEstimate,
            input.LifeNonRiskGrossCurrentEstimate
        }.All(x => double.IsFinite(x) && x >= 0);

    private static bool HasValidStructure(ObservableCollection<IcsOperationalRiskInput> inputs)
    {
        // A lone row may have a blank region or be named Total.
        if (inputs.Count <= 1)
            return true;

        // A null region becomes empty. Values are trimmed and compared case-insensitively, so "
        // EU" and "eu" count as duplicates.
        var regions = inputs.Select(x => x.Region?.Trim() ?? string.Empty).ToList();
        return regions.All(x => !string.IsNullOrWhiteSpace(x) && !IcsModuleKeys.Is(x, "Total"))
            && regions.Distinct(StringComparer.OrdinalIgnoreCase).Count() == regions.Count;
    }

    /// <summary>
    /// Existing note text is kept, and the new note is appended after a space.
    /// </summary>
    private static string Append(string current, string note) =>
        string.IsNullOrWhiteSpace(current) ? note : $"{current} {note}";
}
