/*
 * Positional record holding one difference item as text fields, plus a Modelled flag.
 */
namespace MimeNo.ViewModels;

public sealed record IcsFamilyDifferenceRow(
    string Regime,
    string Area,
    string Item,
    string Ics,
    string Basis,
    string Status,
    string Reference,
    bool Modelled);
