/*
 * Holds one modelled statutory balance-sheet line for a scenario and projection year. The line is
 * named by LineId, with nullable statement, non-admitted, reported admitted and TAC-eligible
 * amounts. Setters go through the base class's SetProperty, trimming both ids and clamping the
 * year at zero.
 */
using System;
using MimeNo.Infrastructure;

namespace MimeNo.Models;

/// <summary>
/// A modelled statutory balance-sheet line at one projection year: its
/// statement, non-admitted, reported admitted and TAC-eligible amounts.
/// </summary>
public sealed class NaicProjectionStatutoryLineInput : ObservableObject
{
    private string _scenarioId = string.Empty;
    private double _projectionYear;
    private string _lineId = string.Empty;
    private NaicProjectionMethod _method;
    /// <summary>
    /// Every amount is nullable and set independently. No setter derives one amount from another,
    /// so the four amounts are not checked against each other.
    /// </summary>
    private double? _statementAmountValue;
    private double? _nonAdmittedAmountValue;
    private double? _reportedAdmittedAmountValue;
    private double? _tacEligibleAmountValue;
    private string _source = string.Empty;
    private string _notes = string.Empty;

    public string ScenarioId
    {
        get => _scenarioId;
        set => SetProperty(ref _scenarioId, (value ?? string.Empty).Trim());
    }

    public double ProjectionYear
    {
        get => _projectionYear;
        // Negative years are stored as 0, for example -3 becomes 0.
        set => SetProperty(ref _projectionYear, Math.Max(0, value));
    }

    public string LineId
    {
        get => _lineId;
        // Null becomes empty and surrounding spaces are trimmed, so " L10 " and "L10" are stored
        // the same way.
        set => SetProperty(ref _lineId, (value ?? string.Empty).Trim());
    }

    public NaicProjectionMethod Method
    {
        get => _method;
        set => SetProperty(ref _method, value);
    }

    public double? StatementAmountValue
    {
        get => _statementAmountValue;
        set => SetProperty(ref _statementAmountValue, value);
    }

    public double? NonAdmittedAmountValue
    {
        get => _nonAdmittedAmountValue;
        set => SetProperty(ref _nonAdmittedAmountValue, value);
    }

    public double? ReportedAdmittedAmountValue
    {
        get => _reportedAdmittedAmountValue;
        set => SetProperty(ref _reportedAdmittedAmountValue, value);
    }

    public double? TacEligibleAmountValue
    {
        get => _tacEligibleAmountValue;
        set => SetProperty(ref _tacEligibleAmountValue, value);
    }

    public string Source
    {
        get => _source;
        // Null is stored as empty, but the text is not trimmed.
        set => SetProperty(ref _source, value ?? string.Empty);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value ?? string.Empty);
    }
}
