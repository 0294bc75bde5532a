/*
 * One coverage row naming a market component, its status, its scope and a note.
 */
namespace MimeNo.Models;

public sealed class IcsMarketCoverageRow
{
    public string Component { get; set; } = string.Empty;
    public IcsCalculationStatus NativeStatus { get; set; }
    public string Scope { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}
