using System.Globalization;

namespace MimeNo.Services;

/// <summary>
/// What an item workbook explains: the item, the valuation date, the scenario and the currency its
/// amounts are reported in. <see cref="Text"/> is the line every sheet shows under its title.
/// </summary>
internal sealed record ExplanationScope(string Kind, string Id, string Name, DateTime ValuationDate, string Scenario, string ReportingCurrency)
{
    internal string Text
    {
        get
        {
            // The name is left out when it only repeats the id, and the scenario when there is none.
            var item = string.IsNullOrWhiteSpace(Name) || string.Equals(Name, Id, StringComparison.Ordinal)
                ? $"{Kind} {Id}"
                : $"{Kind} {Id} — {Name}";
            var scenario = string.IsNullOrWhiteSpace(Scenario) ? "" : $" · scenario {Scenario}";
            return $"{item} · valuation date {ValuationDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}{scenario} · amounts in {ReportingCurrency}";
        }
    }
}
