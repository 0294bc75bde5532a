namespace MimeNo.Services.Optimiser;

/// <summary>
/// One holding a what-if changed: its nominal before and after, the change in its market value in
/// the reporting currency, and what was done to it.
/// </summary>
public sealed record WhatIfPositionRow(string AssetId, string Name, string Currency, double NominalBefore, double NominalAfter, double ValueChangeBase, string Action);
