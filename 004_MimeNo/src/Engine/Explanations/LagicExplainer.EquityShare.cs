/*
 * Works out what fraction of an asset counts as equity, between 0 and 1. Funds use look-through
 * exposures when they carry base value, else a fixed share per fund kind; other categories count
 * fully or not at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class LagicExplainer : IItemExplainer, ICellExplainer
{
    private static double EquityShare(string category, AssetResult? result)
    {
        if (category is "Fund — equity" or "Fund — mixed" or "Fund — fixed income")
        {
            var exposures = result?.LookThroughExposures ?? new List<FundLookThroughExposure>();
            // Absolute values keep negative entries from cancelling out; e.g. base 200 with equity
            // exposures 50 and 30 gives 0.4.
            var baseValue = exposures.Sum(e => Math.Abs(e.BaseValue));
            if (baseValue > 0)
                return Math.Clamp(
                    exposures.Sum(e => Math.Abs(e.EquityType1Exposure) + Math.Abs(e.EquityType2Exposure)) / baseValue,
                    0, 1);
            // no look-through data: fall back on the category's nominal equity share
            return category switch { "Fund — equity" => 1, "Fund — mixed" => 0.5, _ => 0 };
        }
        return LagicItemCatalog.IsEquity(category) ? 1 : 0;
    }

    /// <summary>
    /// Lists the same three categories as the check in EquityShare, so the two must change
    /// together.
    /// </summary>
    private static bool IsFundCategory(string category) =>
        category is "Fund — equity" or "Fund — mixed" or "Fund — fixed income";
}
