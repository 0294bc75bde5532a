using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.Automation
{
    /// <summary>What a switch did, so the caller can say whether it was quick and state what it changed.</summary>
    public enum RegimeSwitchPath
    {
        /// <summary>Already the requested value; nothing was done.</summary>
        Unchanged,
        /// <summary>The calculation's results were cleared in place without a calculation.</summary>
        Cleared,
        /// <summary>Only that calculation was recalculated; everything else was reused.</summary>
        RegimeOnly,
        /// <summary>The whole run was recalculated.</summary>
        Full,
    }

    /// <summary>Regime-switch policy: a switch clears that results row, calculates only that regime, or
    /// recalculates the run.</summary>
    public static class RegimeSwitch
    {
        /// <summary>True when a regime may be turned off with nothing run: its results row is simply
        /// cleared.</summary>
        public static bool ClearsWithoutCalculation(RegimeOverlay overlay)
        {
            // This set must match the cases ClearResults handles; an overlay added here without a
            // case there throws on switch-off.
            return overlay switch
            {
                RegimeOverlay.BermudaBscr or RegimeOverlay.CanadaLicat or RegimeOverlay.CanadaMct or RegimeOverlay.ChinaCross
                    or RegimeOverlay.AustraliaLagic or RegimeOverlay.HongKongRbc or RegimeOverlay.SingaporeRbc
                    or RegimeOverlay.SwissSst or RegimeOverlay.SouthAfricaSam or RegimeOverlay.SandPCapital => true,
                _ => false,
            };
        }

        /// <summary>True when only this switch is to be calculated: the regime supports it, it is being
        /// turned on, and there are results that do not come from a scenario run.</summary>
        public static bool UsesFastPath(RegimeOverlay overlay, bool enabled, CalculationPackage? results)
        {
            // A scenario run's results are not topped up one regime at a time, so those runs and
            // runs with no results yet fall through to a full recalculation.
            return RegimeActivationService.SupportsFastPath(overlay) && enabled && results is not null &&
                   results.ScenarioRun is null;
        }

        /// <summary>
        /// Replaces the regime's package with a fresh empty one instead of nulling it, so readers
        /// of the package still find an object; overlays outside the cleared set throw.
        /// </summary>
        public static void ClearResults(CalculationPackage package, RegimeOverlay overlay)
        {
            ArgumentNullException.ThrowIfNull(package);
            switch (overlay)
            {
                case RegimeOverlay.BermudaBscr: package.BermudaBscr = new BermudaBscrCalculationPackage(); break;
                case RegimeOverlay.CanadaLicat: package.Licat = new LicatCalculationPackage(); break;
                case RegimeOverlay.CanadaMct: package.Mct = new MctCalculationPackage(); break;
                case RegimeOverlay.ChinaCross: package.Cross = new CrossCalculationPackage(); break;
                case RegimeOverlay.AustraliaLagic: package.Lagic = new LagicCalculationPackage(); break;
                case RegimeOverlay.HongKongRbc: package.HkRbc = new HkRbcCalculationPackage(); break;
                case RegimeOverlay.SingaporeRbc: package.SgRbc = new SgRbcCalculationPackage(); break;
                case RegimeOverlay.SwissSst: package.Sst = new SstCalculationPackage(); break;
                case RegimeOverlay.SouthAfricaSam: package.Sam = new SamCalculationPackage(); break;
                case RegimeOverlay.SandPCapital: package.SandP = new SandPCalculationPackage(); break;
                default: throw new ArgumentException($"{overlay} is not cleared on its own; recalculate the run.", nameof(overlay));
            }
        }

        /// <summary>
        /// Throws when the activation result lacks that regime's package, so a half-merged package
        /// is never left behind for a supported overlay.
        /// </summary>
        public static void MergeRegimeOnly(CalculationPackage package,
                                           RegimeOverlay overlay,
                                           RegimeActivationResult result)
        {
            ArgumentNullException.ThrowIfNull(package);
            ArgumentNullException.ThrowIfNull(result);
            switch (overlay)
            {
                case RegimeOverlay.BermudaBscr: package.BermudaBscr = result.BermudaOnly ?? throw Missing("Bermuda"); break;
                case RegimeOverlay.CanadaLicat: package.Licat = result.LicatOnly ?? throw Missing("LICAT"); break;
                case RegimeOverlay.CanadaMct: package.Mct = result.MctOnly ?? throw Missing("MCT"); break;
                case RegimeOverlay.ChinaCross: package.Cross = result.CrossOnly ?? throw Missing("C-ROSS"); break;
                case RegimeOverlay.AustraliaLagic: package.Lagic = result.LagicOnly ?? throw Missing("LAGIC"); break;
                case RegimeOverlay.HongKongRbc: package.HkRbc = result.HkRbcOnly ?? throw Missing("HK RBC"); break;
                case RegimeOverlay.SingaporeRbc: package.SgRbc = result.SgRbcOnly ?? throw Missing("SG RBC 2"); break;
                case RegimeOverlay.SwissSst: package.Sst = result.SstOnly ?? throw Missing("SST"); break;
                case RegimeOverlay.SouthAfricaSam: package.Sam = result.SamOnly ?? throw Missing("SAM"); break;
                case RegimeOverlay.SandPCapital: package.SandP = result.SandPOnly ?? throw Missing("S&P"); break;
                default: throw new ArgumentException($"{overlay} is not calculated on its own.", nameof(overlay));
            }
        }

        private static InvalidDataException Missing(string regime)
        {
            return new InvalidDataException("Missing " + regime + " activation result.");
        }

        /// <summary>Recalculates S&P on its own after another regime was switched, when S&P is on and the
        /// results do not come from a scenario run.</summary>
        public static void RefreshSandP(RunModel run, CalculationPackage results, RegimeOverlay switched)
        {
            ArgumentNullException.ThrowIfNull(run);
            ArgumentNullException.ThrowIfNull(results);
            // Skipped when S&P itself was the switch (it was just handled), when S&P is off, or
            // for scenario results, matching the fast-path rule.
            if (switched == RegimeOverlay.SandPCapital ||
                !(run.RegulatoryCalculations?.SandPCapital ?? false) ||
                results.ScenarioRun is not null)
            {
                return;
            }
            // S&P is refreshed after any other regime changes, so its result follows the other
            // results just cleared or merged.
            RegimeActivationResult result =
                new RegimeActivationService().Calculate(
                    RegimeActivationService.CreateRequest(run, results, RegimeOverlay.SandPCapital));
            MergeRegimeOnly(results, RegimeOverlay.SandPCapital, result);
        }

        /// <summary>Sets the switch and brings the results in line: turning off a regime that clears on its
        /// own clears its row, a regime with a fast path is calculated on its own, and anything else
        /// recalculates the run. If that fails, the previous settings are restored.</summary>
        public static (RegimeSwitchPath Path, CalculationPackage? Results) Apply(RunModel run,
                                                 CalculationPackage? results,
                                                 RegimeOverlay overlay,
                                                 bool enabled,
                                                 Func<RunModel, CalculationPackage> recalculate)
        {
            ArgumentNullException.ThrowIfNull(run);
            ArgumentNullException.ThrowIfNull(recalculate);
            // Created first so the copy taken next and the later Set both work on the same
            // settings object.
            run.RegulatoryCalculations ??= new RegulatoryCalculationSettings();
            // Taken before the switch is set, so a failed clear, merge or recalculation can put
            // the old flags back.
            RegulatoryCalculationSettings before = RegimeDefaultPolicy.Copy(run.RegulatoryCalculations);
            // Nothing is calculated or copied when the switch already has the requested value; the
            // results come back as given.
            if (RegimeDefaultPolicy.Get(run.RegulatoryCalculations, overlay) == enabled)
                return (RegimeSwitchPath.Unchanged, results);

            RegimeDefaultPolicy.Set(run.RegulatoryCalculations, overlay, enabled);
            try
            {
                // Clearing applies only when turning off and results exist; turning off any other
                // regime, or with no results, goes on to the checks below.
                if (!enabled && results is not null && ClearsWithoutCalculation(overlay))
                {
                    ClearResults(results, overlay);
                    RefreshSandP(run, results, overlay);
                    return (RegimeSwitchPath.Cleared, results);
                }

                if (UsesFastPath(overlay, enabled, results))
                {
                    RegimeActivationResult result = new RegimeActivationService().Calculate(
                        RegimeActivationService.CreateRequest(run, results!, overlay));
                    MergeRegimeOnly(results!, overlay, result);
                    RefreshSandP(run, results!, overlay);
                    return (RegimeSwitchPath.RegimeOnly, results);
                }

                // The caller's delegate does the full recalculation; its package replaces the one
                // passed in, which the caller should drop.
                return (RegimeSwitchPath.Full, recalculate(run));
            }
            catch
            {
                // Only the settings are restored; a package already partly cleared or merged
                // before the failure is not rolled back.
                run.RegulatoryCalculations = before;
                throw;
            }
        }
    }
}
