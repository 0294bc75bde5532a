using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using MimeNo.Models;
using MimeNo.Engine.CurveBuilding;

namespace MimeNo.Engine;

public sealed partial class SolvencyCalculationEngine
{
    private readonly partial record struct LiabilityDiscountKey;
}
