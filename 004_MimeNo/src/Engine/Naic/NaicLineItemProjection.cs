/*
 * Projects NAIC risk-based capital from line items. Create builds the opening snapshot and
 * computes the opening package once. Each Calculate call then projects that opening snapshot to a
 * given state and recomputes the package. Reserve roll-forward state lives in the instance, so
 * Fork returns an independent copy that shares the opening data but starts with fresh reserve
 * state and no last roll-forward.
 */
using System.Runtime.CompilerServices;
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

internal sealed class NaicLineItemProjection
{
	private readonly RunModel _baseRun;
	private readonly NaicLineItemSnapshot _opening;
	private readonly NaicStatutoryReserveState _reserves;
	/// <summary>
	/// Opening statutory values keyed by asset id and compared case-insensitively. Blank ids are
	/// skipped, and for duplicate ids the first asset wins.
	/// </summary>
	private readonly Dictionary<string, double> _openingStatutoryById;
	private readonly NaicRiskBasedCapitalEngine _engine = new();

	private NaicLineItemProjection(RunModel baseRun, NaicLineItemSnapshot opening, NaicRbcCalculationPackage openingPackage, RunModel workingRun)
	{
		_baseRun = baseRun;
		_opening = opening;
		OpeningPackage = openingPackage;
		WorkingRun = workingRun;
		// Each instance gets its own reserve state, built from the base run's factor overrides, or
		// from null when the run has no line items.
		_reserves = new NaicStatutoryReserveState(baseRun.NaicLineItems?.FactorOverrides);
		_openingStatutoryById = opening.Assets
			.Where(asset => !string.IsNullOrWhiteSpace(asset.Id))
			.GroupBy(asset => asset.Id, StringComparer.OrdinalIgnoreCase)
			.ToDictionary(group => group.Key, group => group.First().StatutoryValue, StringComparer.OrdinalIgnoreCase);
	}

	public NaicLineItemProjection Fork()
		=> new(_baseRun, _opening, OpeningPackage, WorkingRun);

	/// <summary>
	/// Trims the query id before lookup. Returns null for a blank id or an id that is not in the
	/// opening snapshot.
	/// </summary>
	public double? OpeningStatutoryValue(string assetId)
		=> !string.IsNullOrWhiteSpace(assetId) && _openingStatutoryById.TryGetValue(assetId.Trim(), out double value)
			? value
			: null;

	public NaicReserveRollForward? LastRollForward { get; private set; }
	public NaicRbcCalculationPackage OpeningPackage { get; }
	public RunModel WorkingRun { get; }
	/// <summary>
	/// Defaults to true when the run has no line-item entity settings.
	/// </summary>
	public bool ProjectFutureDates => _baseRun.NaicLineItems?.Entity?.ProjectNaic ?? true;
	public NaicEntityItemProjection EntityItemProjection => _baseRun.NaicLineItems?.Entity?.EntityItemProjection ?? default;

	public static bool IsRecoverable(Exception ex)
		=> ex is InvalidOperationException or ArgumentException or InvalidDataException or KeyNotFoundException or ArithmeticException or NullReferenceException or IndexOutOfRangeException;

	public static bool Applies(RunModel run)
		=> SolvencyCalculationEngine.IsNaicRbcEnabled(run)
			&& NaicInputModes.Resolve(run) == NaicInputMode.LineItems;

	public static NaicLineItemProjection Create(RunModel baseRun, CalculationPackage basePackage)
	{
		ArgumentNullException.ThrowIfNull(baseRun);
		ArgumentNullException.ThrowIfNull(basePackage);
		NaicLineItemSnapshot opening = NaicLineItemSnapshots.BuildOpening(baseRun, basePackage);
		var engine = new NaicRiskBasedCapitalEngine();
		// The working run produced here is kept for callers; later Calculate calls use the
		// overload without it.
		NaicRbcCalculationPackage openingPackage = engine.CalculateLineItems(baseRun, opening, out RunModel workingRun);
		return new NaicLineItemProjection(baseRun, opening, openingPackage, workingRun);
	}

	public NaicRbcCalculationPackage Calculate(NaicProjectedState state)
	{
		ArgumentNullException.ThrowIfNull(state);
		NaicLineItemSnapshot snapshot = NaicLineItemSnapshots.Project(_opening, state);
		// Set on every call, so after a call that does not roll reserves it is null rather than
		// holding an earlier result.
		LastRollForward = state.RollStatutoryReserves
			? _reserves.Roll(_opening, snapshot, state)
			: null;
		return _engine.CalculateLineItems(_baseRun, snapshot);
	}
}
