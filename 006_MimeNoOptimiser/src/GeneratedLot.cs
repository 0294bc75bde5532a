/*
 * Holds one lot's identity, terms, pricing, risk and position attributes as init-only properties,
 * so all values are set in the object initializer and not changed later. Text attributes that are
 * not required default to a code or an empty string rather than null.
 */
using System;
using System.Collections.Generic;

namespace MimeNo.Optimiser;
public sealed class GeneratedLot
{
    /// <summary>
    /// With Currency, these are the only required members, so an initializer that omits any of them
    /// does not compile.
    /// </summary>
    public required string LotId{get;init;} public required string Name{get;init;} public required string IssuerId{get;init;}
    public string Isin{get;init;}="";
    public string ParentId{get;init;}="";
    public string Country{get;init;}="XX";
    public string Region{get;init;}="OTHER";
    public string Sector{get;init;}="OTHER";
    public string Rating{get;init;}="NR";
    /// <summary>
    /// An unset rating is NR with a score of 10.
    /// </summary>
    public double RatingScore{get;init;}=10;
    public required string Currency{get;init;}
    public string SecurityType{get;init;}="CORP";
    public string CouponType{get;init;}="FIXED"; public double Coupon{get;init;}
    public int Frequency{get;init;}=1;
    public string DayCount{get;init;}="30/360";
    /// <summary>
    /// Dates without initializers are DateTime.MinValue unless set.
    /// </summary>
    public DateTime IssueDate{get;init;}
    public DateTime NextCouponDate{get;init;}
    public DateTime Maturity{get;init;}
    public string Seniority{get;init;}="SENIOR_UNSECURED";
    public string Collateral{get;init;}="NONE";
    public double AccruedInterest{get;init;}
    public double BookPrice{get;init;}
    public double BookYield{get;init;}
    public double DirtyPrice{get;init;}=100;
    public double Yield{get;init;}
    public double SpreadBp{get;init;}
    public double ModifiedDuration{get;init;}
    public double Convexity{get;init;}
    public double SpreadDuration{get;init;}
    public double Lgd{get;init;}=.45;
    public double AmountOutstanding{get;init;}=5e8;
    public double MinimumIncrement{get;init;}=1;
    public double HalfSpreadBp{get;init;}=5;
    public double IdiosyncraticVolatility{get;init;}=.01;
    public string LiquidityBucket{get;init;}="LIQUID";
    /// <summary>
    /// Numeric members without initializers, such as positions, limits and weights, default to
    /// zero, and AllowBuy and AllowSell default to false.
    /// </summary>
    public double Pd{get;init;}
    public double CapitalFactor{get;init;}
    public double ExistingNominal{get;init;}
    public double MaximumNominal{get;init;}
    public bool AllowBuy{get;init;}
    public bool AllowSell{get;init;}
    public double BenchmarkWeight{get;init;}
    public double ExpectedReturn{get;init;}
    public string CashflowSource{get;init;}="";
    public string Notes{get;init;}="";
    /// <summary>
    /// Both custom maps compare keys ignoring case, so Esg and ESG address the same entry.
    /// </summary>
    public Dictionary<string,string> CustomText{get;init;}=new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string,double> CustomNumbers{get;init;}=new(StringComparer.OrdinalIgnoreCase);
}
