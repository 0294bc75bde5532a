namespace MimeNo.Optimiser;

/// <summary>Rendered cell semantics used to stamp the workbook style registry.</summary>
public enum CellKind { Text, Number, OptionalNumber, Fraction, OptionalFraction, Date, Boolean }
