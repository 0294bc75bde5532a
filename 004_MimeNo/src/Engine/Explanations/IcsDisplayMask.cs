/*
 * Decides whether a numeric column of an ICS result or audit row may be displayed, and returns its
 * value only when it may. Value normalizes the metric name into a key, then asks Complete whether
 * every calculation feeding that key finished and is available for the row's runtime type. Only
 * then does it map the key to a property path and read it by reflection. A null row, blank metric,
 * unknown row type, incomplete status, missing property or non-finite number all yield null. Shown
 * only tests for a value, so both share one boundary.
 */
using System.Reflection;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>Shared visibility gate for ICS display items.</summary>
public static class IcsDisplayMask
{
    /// <summary>
    /// Market charges an asset's undiversified total depends on; the asset check recurses once per
    /// key, so all seven must pass.
    /// </summary>
    private static readonly string[] UndiversifiedMarketKeys =
    {
        "interestcharge", "ndsrcharge", "equity", "realestate", "currency", "credit", "concentration"
    };

    /// <summary>
    /// Keys an undiversified derivative total requires, on top of complete coverage; equity and
    /// real estate are not among them.
    /// </summary>
    private static readonly string[] CoveredMarketKeys =
    {
        "interestcharge", "ndsrcharge", "credit", "currency", "concentration"
    };

    /// <summary>A finite value is returned only when every component on its mathematical path is available and complete.
    /// Reason: Show Completed Calculation&apos;s Result and Action must use the same null-only display boundary.</summary>
    public static double? Value(object? row, string metric)
    {
        // A null row or blank metric stops here, before Normalize, which would otherwise throw on
        // a null metric.
        if (row is null || string.IsNullOrWhiteSpace(metric)) return null;
        var key = Normalize(metric);
        // Completeness is checked before reading, so an incomplete row yields null even when its
        // property already holds a number.
        if (!Complete(row, key)) return null;
        // Property maps the normalized key to a property path, and unmapped keys fall back to the
        // caller's original text. Read then matches that text case-insensitively.
        var value = Read(row, Property(row, key, metric));
        // Only numeric boxes convert. NaN or infinite doubles and floats give null, integers and
        // decimals are always finite, and any other type, including a null read, gives null.
        return value switch
        {
            double d when double.IsFinite(d) => d,
            float f when float.IsFinite(f) => f,
            int i => i,
            long l => l,
            decimal m => (double)m,
            _ => null
        };
    }

    /// <summary>Whether a completed-result action column should render a value.
    /// Reason: Incomplete rows must shed their action entirely, not display a N/A placeholder.</summary>
    public static bool Shown(object? row, string metric) => Value(row, metric).HasValue;

    private static bool Complete(object row, string key)
    {
        // Dispatch is by runtime type, and each branch applies that type's own rules; any unlisted
        // type falls through to false.
        switch (row)
        {
            case IcsAssetChargeResult asset:
                return AssetComplete(asset, key);
            case IcsLiabilityChargeResult liability:
                return LiabilityComplete(liability, key);
            case IcsDerivativeChargeResult derivative:
                return DerivativeComplete(derivative, key);
            case IcsSftChargeResult sft:
                // Example: "interestup" passes only if interest is available and coverage is
                // complete. "basevalue" always shows, and any other key, such as "currency", is
                // hidden for this row type.
                return key switch
                {
                    "basevalue" => true,
                    var interest when interest.StartsWith("interest", StringComparison.Ordinal) =>
                        sft.InterestAvailable && sft.CoverageStatus == IcsCalculationStatus.Complete,
                    "credit" => sft.CreditAvailable && sft.CreditCalculationStatus == IcsCalculationStatus.Complete,
                    _ => false
                };
            case IcsNdsrAuditRow ndsr:
                return NdsrComplete(ndsr);
            case IcsAssetInterestAuditRow interest:
                return interest.Status == IcsCalculationStatus.Complete && interest.Available;
            case IcsDerivativeInterestAuditRow derivativeInterest:
                return derivativeInterest.Status == IcsCalculationStatus.Complete && derivativeInterest.Available;
            case IcsDerivativeCreditAuditRow credit:
                return credit.Status == IcsCalculationStatus.Complete && credit.Available;
            case IcsInsuranceAuditRow insurance:
                return insurance.Status == IcsCalculationStatus.Complete;
            case IcsModuleResult module:
                return module.Status == IcsCalculationStatus.Complete;
            case IcsChargeComponentResult component:
                return component.Status == IcsCalculationStatus.Complete;
        }
        return false;
    }

    private static bool AssetComplete(IcsAssetChargeResult a, string key)
    {
        // The prefix test lets one branch serve "interestup", "interestdown", "interestcharge" and
        // similar keys. Interest needs the row's own status and its audit to be complete.
        if (key.StartsWith("interest", StringComparison.Ordinal))
        {
            return a.InterestCalculationStatus == IcsCalculationStatus.Complete
                && a.InterestAudit.Status == IcsCalculationStatus.Complete
                && a.InterestAudit.Available;
        }
        if (key.StartsWith("ndsr", StringComparison.Ordinal))
        {
            return NdsrComplete(a.NdsrAudit);
        }
        // Keys starting with "mortgageaudit" share the credit gate.
        if (key.StartsWith("credit", StringComparison.Ordinal) || key.StartsWith("mortgageaudit", StringComparison.Ordinal))
        {
            return a.CreditCalculationStatus == IcsCalculationStatus.Complete && a.CreditAvailable;
        }
        // The prefix match also admits "equitylevel" and "equityvolatility", both judged by the
        // overall equity status.
        if (key.StartsWith("equity", StringComparison.Ordinal))
        {
            return a.EquityCalculationStatus == IcsCalculationStatus.Complete;
        }
        if (key == "realestate")
        {
            return a.RealEstateCalculationStatus == IcsCalculationStatus.Complete;
        }
        if (key == "currency")
        {
            return a.CurrencyCalculationStatus == IcsCalculationStatus.Complete;
        }
        if (key.StartsWith("concentration", StringComparison.Ordinal))
        {
            return a.ConcentrationCalculationStatus == IcsCalculationStatus.Complete;
        }
        // Example: if every status is complete except currency, the recursion for "currency"
        // returns false and the total is hidden.
        if (key == "undiversifiedtotal")
        {
            return UndiversifiedMarketKeys.All(marketKey =>
                AssetComplete(a, marketKey == "interestcharge" ? "interestcharge" : marketKey));
        }
        // Base value needs no calculation status; any other unmatched key is hidden.
        return key == "basevalue";
    }

    private static bool LiabilityComplete(IcsLiabilityChargeResult l, string key)
    {
        // Every liability key except insurance risk and the input base depends on a finite,
        // complete current estimate.
        var basicComplete = l.CurrentEstimateAvailable
            && l.CurrentEstimateStatus == IcsCalculationStatus.Complete
            && double.IsFinite(l.CurrentEstimate);
        // Interest also requires finite mean-reversion, up and down values, so a null or NaN among
        // them hides the column.
        return key switch
        {
            var interest when interest.StartsWith("interest", StringComparison.Ordinal)
                => basicComplete
                    && l.InterestCalculationStatus == IcsCalculationStatus.Complete
                    && l.InterestAvailable
                    && Finite(l.MeanReversionValue, l.InterestUpValue, l.InterestDownValue),
            var ndsr when ndsr.StartsWith("ndsr", StringComparison.Ordinal)
                => basicComplete
                    && l.NdsrCalculationStatus == IcsCalculationStatus.Complete
                    && l.NdsrAvailable
                    && NdsrComplete(l.NdsrAudit),
            "currentestimate" or "currency" or "currentestimatedifference" or "closingpolicies" => basicComplete,
            "insurancerisk" => l.InsuranceRiskAllocated && l.CoverageStatus == IcsCalculationStatus.Complete,
            // Reason: The bounded business input is intentionally displayable as a point intercept even before the
            // Insurance operation has installed a complete financial result.
            "inputbasebel" => true,
            _ => false
        };
    }

    private static bool DerivativeComplete(IcsDerivativeChargeResult d, string key)
    {
        // Derivative interest completeness comes only from the interest audit, which must carry
        // all three finite scenario values.
        if (key.StartsWith("interest", StringComparison.Ordinal))
        {
            var interest = d.InterestAudit;
            return interest.Status == IcsCalculationStatus.Complete
                && interest.Available
                && Finite(interest.MeanReversionValue, interest.InterestUpValue, interest.InterestDownValue);
        }
        if (key.StartsWith("ndsr", StringComparison.Ordinal))
        {
            return NdsrComplete(d.NdsrAudit);
        }
        if (key.StartsWith("credit", StringComparison.Ordinal))
        {
            return d.CreditAudit.Status == IcsCalculationStatus.Complete && d.CreditAudit.Available;
        }
        if (key == "undiversifiedtotal")
        {
            // Coverage is checked here and again in the recursive currency and concentration
            // branches. The interest, NDSR and credit branches rely on their audits alone.
            return d.CoverageStatus == IcsCalculationStatus.Complete
                && CoveredMarketKeys.All(key => DerivativeComplete(d, key));
        }
        // Base value always shows; currency, concentration and the equity keys depend only on the
        // derivative's coverage status.
        return key == "basevalue" || (d.CoverageStatus == IcsCalculationStatus.Complete
            && key is "currency" or "concentration" or "equity" or "equitylevel" or "equityvolatility");
    }

    /// <summary>
    /// NDSR completeness needs status, availability and finite base, up and down values. Asset,
    /// liability, derivative and direct NDSR rows all reuse it.
    /// </summary>
    internal static bool NdsrComplete(IcsNdsrAuditRow n)
        => n.Status == IcsCalculationStatus.Complete
            && n.Available
            && Finite(n.BaseValue, n.UpValue, n.DownValue);

    /// <summary>
    /// A null or non-finite entry fails the test; with no arguments, All returns true.
    /// </summary>
    private static bool Finite(params double?[] values) => values.All(x => x.HasValue && double.IsFinite(x.Value));

    /// <summary>
    /// This is the one mapping that depends on row type: derivative credit lives under the nested
    /// CreditAudit object and is read through a dotted path.
    /// </summary>
    private static string Property(object row, string key, string original) => key switch
    {
        "interestmeanreversion" => "InterestMeanReversionLoss",
        "interestup" => "InterestUpLoss",
        "interestdown" => "InterestDownLoss",
        "interestcharge" => "InterestRateCharge",
        "ndsrup" => "NdsrUpLoss",
        "ndsrdown" => "NdsrDownLoss",
        "ndsrcharge" => "NdsrCharge",
        "equitylevel" => "EquityLevelCharge",
        "equityvolatility" => "EquityVolatilityCharge",
        "equity" => "EquityCharge",
        "realestate" => "RealEstateCharge",
        "currency" => "CurrencyCharge",
        "concentration" => "ConcentrationCharge",
        "credit" => row is IcsDerivativeChargeResult ? "CreditAudit.Charge" : "CreditCharge",
        "undiversifiedtotal" => "TotalUndiversifiedCharge",
        "insurancerisk" => "InsuranceRiskCharge",
        "currentestimate" => "CurrentEstimate",
        _ => original
    };

    private static object? Read(object row, string path)
    {
        object? cursor = row;
        // Example: "CreditAudit.Charge" reads CreditAudit from the row, then Charge from that
        // object; a null intermediate ends the walk with null.
        foreach (var segment in path.Split('.'))
        {
            if (cursor is null) return null;
            var property = cursor.GetType().GetProperty(segment,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            // Missing properties and indexers give null instead of throwing, so an unknown metric
            // simply hides.
            if (property is null || property.GetIndexParameters().Length > 0) return null;
            cursor = property.GetValue(cursor);
        }
        return cursor;
    }

    internal static string Normalize(string value)
    {
        // Example: "Display_Interest-Up Loss" becomes "displayinterestuploss", which the table
        // maps to "interestup".
        var key = value.Replace("-", "", StringComparison.Ordinal)
            .Replace("_", "", StringComparison.Ordinal)
            .Replace(" ", "", StringComparison.Ordinal)
            .ToLowerInvariant();
        // Display names and model property names collapse to one key; unlisted keys such as
        // "basevalue" pass through unchanged.
        return key switch
        {
            "displayinterestmeanloss" or "interestmeanreversionloss" => "interestmeanreversion",
            "displayinterestuploss" or "interestuploss" => "interestup",
            "displayinterestdownloss" or "interestdownloss" => "interestdown",
            "displayinterestcharge" or "interestratecharge" => "interestcharge",
            "displayndsuploss" or "displayndsruploss" or "ndsruploss" => "ndsrup",
            "displayndsrdownloss" or "ndsrdownloss" => "ndsrdown",
            "displayndsrcharge" => "ndsrcharge",
            "displaycreditcharge" or "creditcharge" => "credit",
            "displaytotal" or "totalundiversifiedcharge" => "undiversifiedtotal",
            "equitylevelcharge" => "equitylevel",
            "equityvolatilitycharge" => "equityvolatility",
            "equitycharge" => "equity",
            "realestatecharge" => "realestate",
            "displaycurrencycharge" or "currencycharge" => "currency",
            "concentrationcharge" => "concentration",
            "insuranceriskcharge" or "displayinsuranceriskcharge" => "insurancerisk",
            "displaycurrentestimate" => "currentestimate",
            _ => key
        };
    }
}
