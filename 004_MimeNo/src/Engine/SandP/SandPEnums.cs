/*
 * Value sets for SandP capital inputs: stress levels, product, status and deposit classes,
 * sectors, ratings and capital categories. All but the last number members from zero in
 * declaration order, so AAA is 0 and D is 7.
 */
namespace MimeNo.Engine.SandP;

public enum SandPLevel
{
    Extreme,
    Severe,
    Substantial,
    Moderate,
}

public enum SandPDisabilityProduct
{
    NoncancelableDisabilityIncome,
    OtherIndividualIncome,
    GroupLongTerm,
    GroupShortTerm,
    CreditMonthlyOutstandingBalance,
    CreditSinglePremiumWithUpr,
    CreditSinglePremiumWithoutUpr,
    OtherDisabilityIncome,
}

public enum SandPCommercialMortgageStatus
{
    DscrAbove140,
    Dscr110To140,
    DscrBelow110,
    Construction,
    Delinquent,
    Foreclosure,
}

public enum SandPLongTermCareMeasure
{
    UsPremiums,
    UsClaims,
    UsClaimReserves,
    NonUsLiabilities,
}

public enum SandPBankDepositBand
{
    AMinusOrHigher,
    BBB,
    BBOrB,
    CCCPlusOrLower,
}

public enum SandPSector
{
    SovereignPublicFinance,
    Financials,
    NonfinancialCorporates,
    StructuredFinanceSenior,
    StructuredFinanceMezzanine,
    StructuredFinanceJunior,
}

public enum SandPRating
{
    AAA,
    AA,
    A,
    BBB,
    BB,
    B,
    CCC,
    D,
}

/// <summary>
/// Values run from 1 to 8 explicitly, so default(SandPCapitalCategory) is 0, which matches no named
/// member and needs checking before use.
/// </summary>
public enum SandPCapitalCategory
{
    Excellent = 1,
    VeryStrong = 2,
    Strong = 3,
    Satisfactory = 4,
    Fair = 5,
    Marginal = 6,
    Weak = 7,
    Vulnerable = 8,
}
