/*
 * Adds one warning per asset whose issuer country is filled in but not known to Countries; the
 * entered value stays unchanged.
 */
using MimeNo.Models;

namespace MimeNo.Services;

internal static class CountryImportChecks
{
    internal static void Check(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // An empty IssuerCountry counts as not given and raises no warning.
        foreach (var asset in run.Assets.Where(a => a.IssuerCountry.Length > 0 && !Countries.IsKnown(a.IssuerCountry)))
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                "Assets",
                asset.Id,
                $"IssuerCountry '{asset.IssuerCountry}' is not a country of the list: it is kept as entered.",
                "Choose the country from the Country list of the Options tab (a name, ISO code or common short name is read as its name).");
        }
    }
}
