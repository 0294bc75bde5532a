using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>Detached regime result. Only the requested regimes are populated.</summary>
public sealed record RegimeActivationResult(CalculationPackage? FullPackage, BermudaBscrCalculationPackage? BermudaOnly)
{
    /// <summary>Canada LICAT-only result when requested; otherwise null.</summary>
    public LicatCalculationPackage? LicatOnly { get; init; }
    /// <summary>Canada MCT-only result when requested; otherwise null.</summary>
    public MctCalculationPackage? MctOnly { get; init; }
    /// <summary>China C-ROSS-only result when requested; otherwise null.</summary>
    public CrossCalculationPackage? CrossOnly { get; init; }
    /// <summary>Australia LAGIC-only result when requested; otherwise null.</summary>
    public LagicCalculationPackage? LagicOnly { get; init; }
    /// <summary>Hong Kong RBC-only result when requested; otherwise null.</summary>
    public HkRbcCalculationPackage? HkRbcOnly { get; init; }
    /// <summary>Singapore RBC 2-only result when requested; otherwise null.</summary>
    public SgRbcCalculationPackage? SgRbcOnly { get; init; }
    /// <summary>Swiss SST-only result when requested; otherwise null.</summary>
    public SstCalculationPackage? SstOnly { get; init; }
    /// <summary>South Africa SAM-only result when requested; otherwise null.</summary>
    public SamCalculationPackage? SamOnly { get; init; }
    /// <summary>S&amp;P Capital Adequacy-only result when requested; otherwise null.</summary>
    public SandPCalculationPackage? SandPOnly { get; init; }
}
