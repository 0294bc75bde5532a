/*
 * Defines two immutable records: an asset selection paired with a display label, and a rule row
 * whose fields are all text.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Win32;
using ClosedXML.Excel;
using MimeNo.Infrastructure;
using MimeNo.Bratedor;

namespace MimeNo.ViewModels;

public sealed record BratedorSelectionChoice(string Label, AssetSelection Selection)
{
    /// <summary>
    /// Overrides the record's generated ToString, which would list every member, so anything
    /// displaying this item by its string shows only the label.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record BratedorRuleRow(
    string Name,
    string Enabled,
    string Type,
    string Selection,
    string Metric,
    string Aggregation,
    string Minimum,
    string Maximum,
    string Relationship);
