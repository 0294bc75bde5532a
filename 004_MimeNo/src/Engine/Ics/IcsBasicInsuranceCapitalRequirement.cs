
/*
 * Two-way choices; unset fields default to Ics and Percentile.
 */
namespace MimeNo.Engine.Ics;

public enum IcsBasisStructure { Ics, Kics }

public enum IcsMoceMethod { Percentile, CostOfCapital }
