/*
 * Reports asset and fund-allocation entries whose real-estate, mortgage or securitisation fields
 * will be lost or contradicted downstream, adding warnings to the shared WorkbookImportDiagnostics
 * without changing the run. For every asset, Check first tests each catalogue-backed column
 * through Unknown. It then uses Ignored to report any filled field that does not fit the row's
 * kind (property, fund, real-estate-secured loan or securitisation position). Two content checks
 * follow, on agency securitisations and on high-risk mortgages. A second loop checks each fund
 * allocation's PropertyType and whether its asset class says what the line holds.
 */
using System.Linq;
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services;

internal static class RealEstateImportChecks
{
    /// <summary>
    /// Flags entries that will be dropped downstream without saying so: a real-estate field typed with a value
    /// outside the catalogue is read as blank, and a field that is only meaningful on one kind of line
    /// (PropertyType / PropertyUse on a non-property, the mortgage scores on a plain loan, the securitisation
    /// guarantee on a plain holding) is ignored. Both are reported here as import warnings.
    /// </summary>
    internal static void Check(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        foreach (AssetInput asset in run.Assets)
        {
            Unknown(diagnostics, asset.Id, "PropertyType", asset.PropertyType, RealEstateCatalog.PropertyTypes);
            Unknown(diagnostics, asset.Id, "PropertyUse", asset.PropertyUse, RealEstateCatalog.PropertyUses);
            Unknown(diagnostics, asset.Id, "MortgageBorrower", asset.MortgageBorrower, RealEstateCatalog.MortgageBorrowers);
            Unknown(diagnostics, asset.Id, "MortgageOccupancy", asset.MortgageOccupancy, RealEstateCatalog.MortgageOccupancies);
            Unknown(diagnostics, asset.Id, "MortgageInsurance", asset.MortgageInsurance, RealEstateCatalog.MortgageInsurances);
            Unknown(diagnostics, asset.Id, "SecuritisationGuarantee", asset.SecuritisationGuarantee, RealEstateCatalog.SecuritisationGuarantees);

            // AssetClass is trimmed and compared ignoring case, so ' property ' counts as a
            // property. A null class is read as empty and is not a property.
            bool isProperty = (asset.AssetClass ?? string.Empty).Trim()
                .Equals("Property", System.StringComparison.OrdinalIgnoreCase);
            // A fund row may carry PropertyType but not PropertyUse, so the two columns have
            // separate conditions.
            if (!isProperty && !asset.IsFund && asset.PropertyType.Length > 0)
            {
                Ignored(diagnostics, asset.Id, "PropertyType", "a property or fund row");
            }

            if (!isProperty && asset.PropertyUse.Length > 0)
            {
                Ignored(diagnostics, asset.Id, "PropertyUse", "a property row");
            }

            // The residential mortgage-book fields only describe a loan secured on real estate.
            bool secured = asset.IsDirectLoanMortgage
                && DirectLoanMortgageCatalog.IsRealEstateSecured(asset.LoanSubtype, asset.LoanCollateralType);
            // The three mortgage-book columns share one test but are reported separately, so a
            // plain loan with all three filled gets three warnings.
            foreach ((string column, string value) in new[]
            {
                ("MortgageBorrower", asset.MortgageBorrower),
                ("MortgageOccupancy", asset.MortgageOccupancy),
                ("MortgageInsurance", asset.MortgageInsurance),
            })
            {
                if (!secured && value.Length > 0)
                {
                    Ignored(diagnostics, asset.Id, column, "a loan secured on real estate");
                }
            }

            // A null profile means the asset is not a securitisation position. An empty guarantee
            // or the exact text 'None' is accepted on any row. The comparison with 'None' is
            // case-sensitive, so 'none' on a plain holding is reported.
            SecuritisationProfile? profile = SecuritisationProfiles.Of(run, asset);
            if (profile is null && asset.SecuritisationGuarantee.Length > 0 && asset.SecuritisationGuarantee != "None")
            {
                Ignored(diagnostics, asset.Id, "SecuritisationGuarantee", "a securitisation position");
            }

            // An STS designation on an agency holding is contradicted by the field that says what is held.
            if (profile is { IsAgency: true })
            {
                // The tranche is looked up only for a modelled profile, matching the structure and
                // tranche ids ignoring case and taking the first match. When nothing matches,
                // tranche is null and neither agency warning below fires, because the else branch
                // needs an unmodelled profile.
                SecuritisationTrancheInput? tranche = profile.Modelled
                    ? run.SecuritisationTranches.FirstOrDefault(x => x.StructureId.Equals(asset.SecuritisationStructureId, System.StringComparison.OrdinalIgnoreCase)
                        && x.TrancheId.Equals(asset.InvestedTrancheId, System.StringComparison.OrdinalIgnoreCase))
                    : null;
                string spreadTreatment = (asset.SpreadTreatment ?? string.Empty).Trim();
                if (tranche?.IsSts == true)
                {
                    diagnostics.Add(WorkbookIssueSeverity.Warning, "Securitisation Tranches", $"{tranche.StructureId}/{tranche.TrancheId}",
                        $"Tranche {tranche.TrancheId} is marked STS but holding {asset.Id} is an agency position ({profile.GuaranteeSource}): " +
                        "it is treated as non-STS.",
                        "The originator, sponsor and issuer of an STS securitisation are established in the EU (Regulation (EU) 2017/2402, Art 18).");
                }
                else if (!profile.Modelled
                         && spreadTreatment.Contains("STS", System.StringComparison.Ordinal)
                         && !spreadTreatment.Contains("non-STS", System.StringComparison.OrdinalIgnoreCase))
                {
                    // For an unmodelled agency holding, the STS claim is read from the spread
                    // treatment text. The text must contain 'STS' with that casing and must not
                    // contain 'non-STS' in any casing. So 'Type 1 STS' warns, while 'Non-STS' is
                    // excluded by the second test.
                    diagnostics.Add(WorkbookIssueSeverity.Warning, "Assets", asset.Id,
                        $"The Solvency II spread treatment '{spreadTreatment}' is STS but the holding is an agency position ({profile.GuaranteeSource}).",
                        "An agency securitisation is not STS: the originator, sponsor and issuer of an STS securitisation are established in the EU.");
                }
            }

            // A high-risk borrower with no defaults is almost certainly an omission.
            if (secured
                && asset.MortgageBorrower is "Sub-prime" or "Near-prime"
                && asset.LoanAnnualDefaultRate <= 0d)
            {
                // Matches only the exact texts 'Sub-prime' and 'Near-prime' on a
                // real-estate-secured loan with a default rate of 0 or less. The borrower text is
                // lower-cased in the message, as in 'A sub-prime mortgage loan'.
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Assets", asset.Id,
                    "A " + asset.MortgageBorrower.ToLowerInvariant() + " mortgage loan with no annual default rate: " +
                    "its cash flows assume no defaults.",
                    "Enter LoanAnnualDefaultRate (and LoanRecoveryRate) for the expected defaults of the borrowers.");
            }
        }

        foreach (FundAllocationInput allocation in run.FundAllocations)
        {
            // Allocation rows are keyed as 'FundId/AllocationId' and reported on the Fund
            // Allocations sheet instead of the default Assets sheet.
            Unknown(diagnostics, allocation.FundId + "/" + allocation.AllocationId, "PropertyType", allocation.PropertyType, RealEstateCatalog.PropertyTypes, "Fund Allocations");

            // The allocation line labels what it holds. A line whose class names neither a known category
            // nor a kind of investment carries interest rate and currency risk only, so it is reported here.
            string lineClass = allocation.AssetClass;
            // The fund type comes from the first fund whose FundId matches ignoring case. It is
            // null when the allocation names no listed fund.
            string? fundType = run.Funds.FirstOrDefault(f => f.FundId.Equals(allocation.FundId, System.StringComparison.OrdinalIgnoreCase))?.FundType;
            // A line is accepted when its class is a known category (ignoring case), or when
            // InvestmentKinds gives anything other than 'Other' for the class and fund type. A
            // null result also passes the 'is not' pattern.
            if (InputCatalog.AssetCategories.Contains(lineClass, System.StringComparer.OrdinalIgnoreCase)
                || InvestmentKinds.OfAllocation(lineClass, fundType) is not "Other")
            {
                continue;
            }

            diagnostics.Add(WorkbookIssueSeverity.Warning, "Fund Allocations", allocation.FundId + "/" + allocation.AllocationId,
                $"The asset class '{lineClass}' does not say what the line holds: the allocation carries interest rate and currency risk only.",
                "Name the line by what it holds, as the list of the Options tab does (for example Corporate bond, Equity, Property, Residential mortgage, Private credit, Commodity).");
        }
    }

    private static void Unknown(WorkbookImportDiagnostics diagnostics, string id, string column, string value, IReadOnlyList<string> values, string sheet = "Assets")
    {
        // Blank values are skipped. List membership uses the default string comparison, which is
        // ordinal and case-sensitive, so a value that differs from a catalogue entry only in
        // letter case is reported. The message lists every allowed value.
        if (value.Length == 0 || values.Contains(value)) return;
        diagnostics.Add(WorkbookIssueSeverity.Warning, sheet, id,
            $"{column} '{value}' is not one of {string.Join(", ", values)}: it is read as blank.",
            $"Choose {column} from the list of the Options tab.");
    }

    private static void Ignored(WorkbookImportDiagnostics diagnostics, string id, string column, string what)
    {
        // Always reported on the Assets sheet, because only asset rows reach this helper.
        diagnostics.Add(WorkbookIssueSeverity.Warning, "Assets", id,
            $"{column} describes {what}: it is ignored on this row.",
            $"Clear {column} or check the row's asset class.");
    }
}
