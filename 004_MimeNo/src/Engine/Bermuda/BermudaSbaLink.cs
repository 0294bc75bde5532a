/*
 * Combines a separately computed SBA result with a BSCR summary. Apply clears the summary's SBA
 * amounts, then copies in the base and worst required assets only when the SBA run converged, both
 * figures are finite, the valuation dates agree and the amounts can be put into the run's
 * reporting currency. Each refusal leaves a status and note on the link, and the amounts stay
 * null.
 */
using MimeNo.Engine.Bermuda.SbaV1;
using MimeNo.Models;
using System.Globalization;
using System.Linq;

namespace MimeNo.Engine.Bermuda;

/// <summary>Links the separately run Bermuda SBA result package into the summary.</summary>
public static class BermudaSbaLink
{
    public static void Apply(RunModel run,BermudaCalculationSummary summary,BermudaSbaResultPackage? sba)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(summary);
        // The link is attached and both amounts are cleared before any check, so an early return
        // never leaves figures from an earlier call.
        BermudaSbaLinkResult link=new();
        summary.SbaLink=link;
        summary.SbaBaseRequiredAssets=null;
        summary.SbaRequiredAssets=null;
        // Status must be exactly "Converged", case included; on this return the link keeps its
        // default values.
        if(sba is null||!string.Equals(sba.Status,"Converged",StringComparison.Ordinal)
            ||sba.BaseRequiredAssets is not double baseAssets||sba.SbaRequiredAssets is not double worstAssets
            ||!double.IsFinite(baseAssets)||!double.IsFinite(worstAssets))return;
        string runCurrency=Code(run.ReportingCurrency);
        // These fields are filled before the date and currency checks, so a refused link still
        // shows what the SBA reported.
        link.SbaValuationDate=sba.ValuationDate;
        link.SbaCurrency=Code(sba.ReportingCurrency);
        link.SbaBaseRequiredAssets=baseAssets;
        link.SbaWorstRequiredAssets=worstAssets;
        link.LiabilityIds=sba.LiabilityIds.ToList();
        string runDate=run.ValuationDate.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
        // Only the date part of the run's valuation date is compared; an SBA date not in
        // yyyy-MM-dd form counts as different.
        if(!DateOnly.TryParseExact(sba.ValuationDate,"yyyy-MM-dd",CultureInfo.InvariantCulture,
            DateTimeStyles.None,out DateOnly sbaDate)||sbaDate!=DateOnly.FromDateTime(run.ValuationDate))
        {
            link.Status="Different valuation date";
            link.Note=$"The SBA run is at {Display(sba.ValuationDate)} and the BSCR run at {runDate}: the SBA figures "
                +"are not combined with the BSCR. Run the SBA on the BSCR valuation date.";
            return;
        }
        double rate=1;
        // A blank currency on either side skips conversion and keeps the rate at 1. For example,
        // 100 in EUR at a rate of 1.1 becomes 110.
        if(link.SbaCurrency.Length>0&&runCurrency.Length>0&&link.SbaCurrency!=runCurrency)
        {
            if(!FxConverter.TryRate(run,link.SbaCurrency,runCurrency,out rate)||!double.IsFinite(rate)||rate<=0)
            {
                link.Status="No exchange rate";
                link.Note=$"The SBA result is in {link.SbaCurrency} and the BSCR run in {runCurrency}, and the run has no "
                    +$"{link.SbaCurrency} to {runCurrency} exchange rate: the SBA figures are not combined with the BSCR.";
                return;
            }
            link.Converted=true;
        }
        link.FxRate=rate;
        link.Applied=true;
        link.Status=link.Converted?"Converted":"Applied";
        summary.SbaBaseRequiredAssets=baseAssets*rate;
        summary.SbaRequiredAssets=worstAssets*rate;
        link.Note=link.Converted
            ?$"SBA run of {runDate} in {link.SbaCurrency}, converted to {runCurrency} at "
                +$"{rate.ToString("0.######",CultureInfo.InvariantCulture)} (FX rates of this run)."
            :$"SBA run of {runDate} in {runCurrency}.";
    }

    /// <summary>
    /// Null becomes empty, and trimming and upper-casing make "usd " equal "USD".
    /// </summary>
    static string Code(string? currency)=>(currency??string.Empty).Trim().ToUpperInvariant();
    static string Display(string? date)=>string.IsNullOrWhiteSpace(date)?"an unknown date":date.Trim();
}
