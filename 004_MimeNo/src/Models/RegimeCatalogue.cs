/*
 * Regime choices in fixed order, with UK and SolvencyII as the zero defaults.
 */
using System.Text.Json.Serialization;
namespace MimeNo.Models;

public enum Regime { UK, EUPostReform }

public enum CurveBuildRegime
{
    SolvencyII,
    Ics,
    Bermuda,
    Licat,
    Mct,
    Naic,
    Cross,
    Lagic,
    HkRbc,
    SgRbc,
    Sst,
    Sam,
}
