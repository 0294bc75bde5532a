/*
 * Positional records that each hold one workpaper line: factor charges, concentration charges and
 * cash-group exposures. As records, two rows with equal field values compare as equal.
 */
namespace MimeNo.Models
{
    public sealed record BermudaFactorWorkpaperRow(
        string Module,
        string ReferenceId,
        string Category,
        int? BscrRating,
        double Exposure,
        double PrescribedFactor,
        double DiversificationMultiplier,
        double Charge,
        string Source);

    /// <summary>
    /// EnumerationOrder is the only optional parameter and is 0 when a caller leaves it out.
    /// </summary>
    public sealed record BermudaConcentrationWorkpaperRow(
        string OwnerKind,
        string OwnerId,
        string Group,
        string Category,
        int? BscrRating,
        double Exposure,
        double Factor,
        double GroupExposure,
        int Rank,
        bool Selected,
        double Charge,
        int EnumerationOrder = 0);

    public sealed record BermudaCashGroupWorkpaperRow(
        string Group,
        double Exposure);
}
