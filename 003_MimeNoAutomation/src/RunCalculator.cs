/*
 * Runs the solvency engine on a run's inputs in one of two ways and carries derived asset values
 * back. CalculateDetached deserializes a JSON snapshot into its own RunModel and records which
 * asset properties change while the engine and curve-build notes run. CopyDerivedAssetState later
 * replays those recorded changes onto the live assets. CalculateLive instead clears curve-build
 * notes, applies curve selection and calculates on the given run itself.
 */
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using MimeNo.Engine;
using MimeNo.Engine.CurveBuilding;
using MimeNo.Infrastructure;
using MimeNo.Licensing;
using MimeNo.Models;

namespace MimeNo.Automation
{
    /// <summary>
    /// DerivedAssetChanges maps an asset's index in Assets to the property names raised on it
    /// during the detached calculation.
    /// </summary>
    public sealed record RunCalculation(CalculationPackage Package,
                                        IReadOnlyList<AssetInput> Assets,
                                        IReadOnlyDictionary<int, HashSet<string>> DerivedAssetChanges,
                                        IReadOnlyList<string> CurveBuildNotes);

    /// <summary>Recalculates a run, either on a detached copy of its inputs or on the live run.</summary>
    public static class RunCalculator
    {
        /// <summary>The licence's limits hold before this library calculates: the services' module initializer installs them.</summary>
        [ModuleInitializer]
        internal static void InstallLicence() => RuntimeHelpers.RunModuleConstructor(typeof(LicenceContext).Module.ModuleHandle);

        public static RunCalculation CalculateDetached(string snapshotJson)
        {
            // A JSON literal null deserializes to null and throws here.
            var run = JsonSerializer.Deserialize<RunModel>(snapshotJson) ??
                      throw new InvalidDataException("Could not create a detached copy of the inputs for the recalculation.");
            var changes = new Dictionary<int, HashSet<string>>();
            // Guards the shared dictionary and its sets in case handlers fire on several threads
            // at once.
            object gate = new();
            var subscriptions = new List<(AssetInput Asset, PropertyChangedEventHandler Handler)>();
            for (int i = 0; i < run.Assets.Count; i++)
            {
                // Copies the loop index so each handler records its own asset's position, not the
                // value i has after the loop.
                int position = i;
                PropertyChangedEventHandler handler = (_, e) =>
                {
                    // A null or empty name means the whole object changed and names no single
                    // property, so it is not recorded.
                    if (string.IsNullOrEmpty(e.PropertyName)) return;
                    lock (gate)
                    {
                        if (!changes.TryGetValue(position, out HashSet<string>? set))
                            changes[position] = set = new HashSet<string>(StringComparer.Ordinal);
                        set.Add(e.PropertyName);
                    }
                };
                run.Assets[i].PropertyChanged += handler;
                subscriptions.Add((run.Assets[i], handler));
            }
            try
            {
                // Handlers stay attached through both the engine run and the notes, so changes
                // raised by either are recorded.
                CalculationPackage results = new SolvencyCalculationEngine().Calculate(run);
                List<string> notes = CurveBuildComparison.CalculationNotes(run).ToList();
                return new RunCalculation(results, run.Assets.ToList(), changes, notes);
            }
            finally
            {
                // Detaching even when calculation throws keeps later changes to the returned
                // assets out of the returned dictionary.
                foreach ((AssetInput asset, PropertyChangedEventHandler handler) in subscriptions)
                    asset.PropertyChanged -= handler;
            }
        }
        public static CalculationPackage CalculateLive(RunModel run, SolvencyCalculationEngine? engine = null)
        {
            ArgumentNullException.ThrowIfNull(run);
            run.CurveBuild ??= new CurveBuildInputs();
            // Notes from earlier calculations are cleared, each list under its own lock, so this
            // run starts with none.
            foreach (CurveBuildRegimeInputs item in run.CurveBuild.All())
                lock (item.CalculationNotes) item.CalculationNotes.Clear();
            CurveBuildSelection.Apply(run, curvesAreOwn: false);
            return (engine ?? new SolvencyCalculationEngine()).Calculate(run);
        }

        public static void CopyDerivedAssetState(IReadOnlyList<AssetInput> live,
                                                 IReadOnlyList<AssetInput> calculated,
                                                 IReadOnlyDictionary<int, HashSet<string>> changes)
        {
            foreach ((int position, HashSet<string> properties) in changes)
            {
                // A position beyond either list is skipped rather than thrown on.
                if (position >= live.Count || position >= calculated.Count) continue;
                AssetInput target = live[position], source = calculated[position];
                // Differing Ids at the same position, as after a reorder, leave the asset
                // untouched so it never receives another asset's values.
                if (!string.Equals(target.Id, source.Id, StringComparison.Ordinal)) continue;
                foreach (string name in properties)
                {
                    PropertyInfo? property = typeof(AssetInput).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                        .FirstOrDefault(x => x.Name.Equals(name, StringComparison.Ordinal));
                    // Names with no public, readable, settable, non-indexed, serialised property
                    // are skipped.
                    if (property is null || !property.CanRead || property.GetSetMethod() is null ||
                        property.GetIndexParameters().Length > 0 ||
                        Attribute.IsDefined(property, typeof(JsonIgnoreAttribute)))
                        continue;
                    // Nullable types are unwrapped first, so a decimal? property is copied like
                    // decimal; lists and other reference types are not.
                    Type value = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    if (value.IsPrimitive || value.IsEnum || value == typeof(string) || value == typeof(decimal) ||
                        value == typeof(DateTime))
                        property.SetValue(target, property.GetValue(source));
                }
                // All five credit-quality values come from the source together whenever the rating
                // was among the recorded changes.
                if (properties.Contains(nameof(AssetInput.CalculatedAlvirioRating)))
                    target.SetDerivedCreditQuality(
                        source.CalculatedAlvirioRating,
                        source.CalculatedAlvirioRatingSource,
                        source.CalculatedCqs,
                        source.RatingDerivationRule,
                        source.MappedRatingBand);
                if (properties.Contains(nameof(AssetInput.CalculatedYieldToMaturity)))
                    target.SetDerivedAnalytics(
                        source.CalculatedYieldToMaturity,
                        source.CalculatedMacaulayDuration,
                        source.CalculatedModifiedDuration,
                        source.CalculatedEffectiveDuration,
                        source.CalculatedConvexity);
            }
        }
    }
}
