/*
 * Four coverage domains numbered 0 to 3, with Asset first and default.
 */
using System.Text.Json.Serialization;

namespace MimeNo.Models;

public enum ModelCoverageDomain { Asset, Liability, Derivative, SecuritiesFinancing }
