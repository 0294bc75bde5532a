/*
 * Calculates one regulatory regime from a snapshot, detached from the caller's live objects.
 * CreateRequest turns the run model, and optionally a shared full-calculation package, into JSON
 * strings. Calculate reads them back into new objects and uses a new engine. With no shared
 * package it runs the full engine calculation. Otherwise it picks one regime method by overlay,
 * which reuses the shared package once that regime's switch is confirmed on. SupportsFastPath
 * lists the overlays that have such a shared-package branch.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>Calculate one regime from the shared ownership layer using existing run-scoped results.</summary>
public sealed class RegimeActivationService : IRegimeActivationService
{
    /// <summary>
    /// Both writing and reading the shared package use these options, so NaN and infinite values
    /// survive the round trip. Without them System.Text.Json throws when writing them. The run
    /// model is serialized without these options.
    /// </summary>
    private static readonly JsonSerializerOptions PackageOptions = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    /// <summary>Create a detached request from a completed full calculation.</summary>
    public static RegimeActivationRequest CreateRequest(RunModel run, CalculationPackage? shared, RegimeOverlay overlay = RegimeOverlay.BermudaBscr)
    {
        ArgumentNullException.ThrowIfNull(run);
        // Serializing at request time copies the inputs into strings, so later edits to the run or
        // the package cannot change what Calculate sees.
        return new(
            JsonSerializer.Serialize(run),
            shared is null ? null : JsonSerializer.Serialize(shared, PackageOptions),
            overlay);
    }

    /// <summary>True when an overlay can use the cached shared balance sheet.</summary>
    public static bool SupportsFastPath(RegimeOverlay overlay) => overlay is
        RegimeOverlay.BermudaBscr or RegimeOverlay.CanadaLicat or RegimeOverlay.CanadaMct or
        RegimeOverlay.ChinaCross or RegimeOverlay.AustraliaLagic or RegimeOverlay.HongKongRbc or
        RegimeOverlay.SingaporeRbc or RegimeOverlay.SwissSst or RegimeOverlay.SouthAfricaSam or RegimeOverlay.SandPCapital;

    /// <summary>Calculate the selected regime; other workbooks and UI state cannot affect this method.</summary>
    public RegimeActivationResult Calculate(RegimeActivationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A payload of JSON null deserializes to null and is turned into an InvalidDataException
        // rather than reaching the engine.
        var run = JsonSerializer.Deserialize<RunModel>(request.RunJson)
            ?? throw new InvalidDataException("Could not create detached regime activation inputs.");
        var engine = new SolvencyCalculationEngine();

        // With no shared package the overlay is ignored and the full calculation runs. Only
        // FullPackage is set, and BermudaOnly stays null.
        if (request.SharedPackageJson is null)
            return new(engine.Calculate(run), null);

        // The same PackageOptions as CreateRequest must be used, or named float literals written
        // there would fail to parse here.
        var shared = JsonSerializer.Deserialize<CalculationPackage>(request.SharedPackageJson, PackageOptions)
            ?? throw new InvalidDataException("Could not create detached shared balance-sheet results.");
        // Each branch first requires that regime's switch to be exactly true. A null
        // RegulatoryCalculations or a false switch throws before the engine runs. The returned
        // result sets only the one matching property.
        switch (request.Overlay)
        {
            case RegimeOverlay.CanadaLicat:
                if (run.RegulatoryCalculations?.CanadaLicat != true) throw new InvalidDataException("LICAT-only calculation requires Canada LICAT to be enabled.");
                return new(null, null) { LicatOnly = engine.CalculateLicat(run, shared) };
            case RegimeOverlay.CanadaMct:
                if (run.RegulatoryCalculations?.CanadaMct != true) throw new InvalidDataException("MCT-only calculation requires Canada MCT to be enabled.");
                return new(null, null) { MctOnly = engine.CalculateMct(run, shared) };
            case RegimeOverlay.ChinaCross:
                if (run.RegulatoryCalculations?.ChinaCross != true) throw new InvalidDataException("C-ROSS-only calculation requires China C-ROSS to be enabled.");
                return new(null, null) { CrossOnly = engine.CalculateCross(run, shared) };
            case RegimeOverlay.AustraliaLagic:
                if (run.RegulatoryCalculations?.AustraliaLagic != true) throw new InvalidDataException("LAGIC-only calculation requires Australia LAGIC to be enabled.");
                return new(null, null) { LagicOnly = engine.CalculateLagic(run, shared) };
            case RegimeOverlay.HongKongRbc:
                if (run.RegulatoryCalculations?.HongKongRbc != true) throw new InvalidDataException("HK RBC-only calculation requires Hong Kong RBC to be enabled.");
                return new(null, null) { HkRbcOnly = engine.CalculateHkRbc(run, shared) };
            case RegimeOverlay.SingaporeRbc:
                if (run.RegulatoryCalculations?.SingaporeRbc != true) throw new InvalidDataException("SG RBC 2-only calculation requires Singapore RBC 2 to be enabled.");
                return new(null, null) { SgRbcOnly = engine.CalculateSgRbc(run, shared) };
            case RegimeOverlay.SwissSst:
                if (run.RegulatoryCalculations?.SwissSst != true) throw new InvalidDataException("SST-only calculation requires the Swiss SST to be enabled.");
                return new(null, null) { SstOnly = engine.CalculateSst(run, shared) };
            case RegimeOverlay.SouthAfricaSam:
                if (run.RegulatoryCalculations?.SouthAfricaSam != true) throw new InvalidDataException("SAM-only calculation requires South Africa SAM to be enabled.");
                return new(null, null) { SamOnly = engine.CalculateSam(run, shared) };
            case RegimeOverlay.SandPCapital:
                if (run.RegulatoryCalculations?.SandPCapital != true) throw new InvalidDataException("S&P-only calculation requires the S&P capital model to be enabled.");
                return new(null, null) { SandPOnly = engine.CalculateSandP(run, shared) };
            // This branch takes BermudaBscr and any overlay value without its own case, and it
            // fills the positional BermudaOnly parameter instead of an init property.
            default:
                if (run.RegulatoryCalculations?.BermudaSolvencyCapitalRequirement != true)
                    throw new InvalidDataException("Bermuda-only calculation requires Bermuda BSCR to be enabled.");
                return new(null, engine.CalculateBermudaBscr(run, shared));
        }
    }
}
