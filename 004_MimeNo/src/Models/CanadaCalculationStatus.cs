/*
 * Run status where Complete is 1 and Partial 2, the reverse of BermudaCalculationStatus.
 */
namespace MimeNo.Models;

public enum CanadaCalculationStatus { NotCalculated, Complete, Partial, Failed }
