/*
 * One reference row: region, risk, segment text, factor and source.
 */
namespace MimeNo.Engine.Ics;

public sealed record IcsLifeFactorRow(
    string Region,
    string Risk,
    string Segment,
    double Factor,
    string Reference);
