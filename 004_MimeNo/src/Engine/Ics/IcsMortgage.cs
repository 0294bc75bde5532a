/*
 * Two immutable records with value equality carry mortgage factor data: a selected factor with its
 * audit row, and a reference row.
 */
namespace MimeNo.Engine.Ics;

public sealed record IcsMortgageFactorSelection(
    double Factor,
    string Reference,
    string MaturityBand,
    Models.IcsMortgageAuditRow Audit);

public sealed record IcsMortgageFactorReferenceRow(
    string Method,
    string Category,
    string LoanToValueBand,
    string DscrBand,
    double Factor,
    string Reference);
