/*
 * Holds a liability's identifier and fund, both defaulting to empty strings.
 */
namespace MimeNo.Models;

public sealed class SgRbcOtherLiabilityLineInput
{
    public string LiabilityId { get; set; } = string.Empty;
    public string Fund { get; set; } = string.Empty;
}
