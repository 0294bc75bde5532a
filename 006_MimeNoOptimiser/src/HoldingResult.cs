namespace MimeNo.Optimiser;

/// <summary>Per-lot outcome ready to write as a result-workbook row.</summary>
public sealed record HoldingResult(
    string LotId,
    string Isin,
    string Name,
    string Country,
    string Issuer,
    string Rating,
    string Currency,
    double InitialNominal,
    double FinalNominal,
    double ChangeNominal,
    double MarketValue,
    double BookValue,
    double Weight,
    double BookYield,
    double Duration,
    double TransactionCost,
    double AnnualManagementFee = 0.0,
    double CapitalCost = 0.0,
    string CreditCostTable = "");
