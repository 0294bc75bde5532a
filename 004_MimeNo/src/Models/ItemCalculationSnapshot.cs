/*
 * Bundles one run and its result package with the evidence captured for it: two workpapers with
 * their notes, two valuation-evidence objects, two discounted cash-flow lists, a cash-flow scale,
 * an FX rate and a capture time. The full constructor replaces null cash-flow lists and notes with
 * empty ones. The two-argument constructor starts from fresh empty evidence, a scale and FX rate
 * of one, and the current UTC time. Workpapers, evidence objects and lists are get-only references
 * whose contents can still change, while the notes, scale and FX rate can be reassigned later.
 */
using System;
using System.Collections.Generic;

namespace MimeNo.Models;

public sealed class ItemCalculationSnapshot
{
    public ItemCalculationSnapshot(
        RunModel run,
        CalculationPackage results,
        CalculationWorkpaper alvirio,
        CalculationWorkpaper ics,
        string icsEvidenceNote,
        string alvirioEvidenceNote,
        ItemValuationEvidence? bermudaValuation,
        ItemValuationEvidence? icsDerivativeValuation,
        List<ItemDiscountedCashflow>? icsNdsrCashflows,
        string? icsNdsrEvidenceNote,
        List<ItemDiscountedCashflow>? icsCashflows,
        string? cashflowEvidenceNote,
        double evidenceCashflowScale,
        double evidenceFxRate,
        DateTime capturedAtUtc)
    {
        Run = run;
        Results = results;
        AlvirioSpreadWorkpaper = alvirio;
        IcsCreditWorkpaper = ics;
        IcsCreditEvidenceNote = icsEvidenceNote;
        AlvirioSpreadEvidenceNote = alvirioEvidenceNote;
        // Unlike the lists and notes, null valuations are stored as null, so readers must check
        // them.
        BermudaValuation = bermudaValuation;
        IcsDerivativeValuation = icsDerivativeValuation;
        IcsNdsrCashflows = icsNdsrCashflows ?? [];
        IcsNdsrEvidenceNote = icsNdsrEvidenceNote ?? string.Empty;
        IcsCashflows = icsCashflows ?? [];
        CashflowEvidenceNote = cashflowEvidenceNote ?? string.Empty;
        EvidenceCashflowScale = evidenceCashflowScale;
        EvidenceFxRate = evidenceFxRate;
        // Scale and FX rate are stored exactly as passed.
        CapturedAtUtc = capturedAtUtc;
    }

    /// <summary>
    /// A snapshot of a calculated package before any evidence is captured: empty workpapers and
    /// evidence objects that the regime captures fill in, a cash-flow scale and FX rate of one,
    /// captured now.
    /// </summary>
    public ItemCalculationSnapshot(RunModel run, CalculationPackage results)
        : this(run, results, new CalculationWorkpaper(), new CalculationWorkpaper(), string.Empty, string.Empty,
            new ItemValuationEvidence(), new ItemValuationEvidence(), null, null, null, null, 1d, 1d, DateTime.UtcNow)
    {
    }

    public RunModel Run { get; }

    public CalculationPackage Results { get; }

    public CalculationWorkpaper AlvirioSpreadWorkpaper { get; }

    public CalculationWorkpaper IcsCreditWorkpaper { get; }

    public string IcsCreditEvidenceNote { get; set; }

    public string AlvirioSpreadEvidenceNote { get; set; }

    public ItemValuationEvidence? BermudaValuation { get; }

    public ItemValuationEvidence? IcsDerivativeValuation { get; }

    public List<ItemDiscountedCashflow> IcsNdsrCashflows { get; }

    public string IcsNdsrEvidenceNote { get; set; }

    public List<ItemDiscountedCashflow> IcsCashflows { get; }

    public string CashflowEvidenceNote { get; set; }

    public double EvidenceCashflowScale { get; set; }

    public double EvidenceFxRate { get; set; }

    /// <summary>
    /// Fixed at construction; only the full constructor lets a caller choose it.
    /// </summary>
    public DateTime CapturedAtUtc { get; }
}
