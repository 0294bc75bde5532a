/*
 * Holds an asset's category, rating row and optional duration, each paired with a string naming
 * its source.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text.Json;
namespace MimeNo.Engine.China;
public sealed record CrossAssetProfile(string Category,string CategorySource,string RatingRow,string RatingSource,double? Duration,string DurationSource);
