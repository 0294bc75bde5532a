namespace MimeNo.Services.Tailoring;

/// <summary>
/// A cell's value class, reduced to what this engine acts on.
/// </summary>
internal enum CellKind { Blank, Number, Text, Boolean, Error }
