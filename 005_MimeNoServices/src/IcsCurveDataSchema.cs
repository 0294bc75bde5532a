/*
 * Records describing a table and its fields; a field's Description defaults to empty.
 */
using System;

namespace MimeNo.Services;

public sealed record IcsCurveDataField(
	string Header,
	string Key,
	string Type,
	string Description = "");

/// <summary>
/// Record equality compares Fields by array reference, not by element contents.
/// </summary>
public sealed record IcsCurveDataTable(
	string Name,
	string Key,
	string Purpose,
	IcsCurveDataField[] Fields);
