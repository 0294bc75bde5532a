/*
 * Immutable records for per-group constraint overrides, imported-versus-current value changes, and
 * a request pairing portfolio input with import issues.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
namespace MimeNo.Optimiser;
public sealed record ConstraintGroupOverride(string Group,bool Enabled,double? Lower,double? Upper);
public sealed record ScenarioChange(string Area,string Id,string Field,string Imported,string Current);
public sealed record SessionRequest(PortfolioInput Input,List<Issue> ImportIssues);
