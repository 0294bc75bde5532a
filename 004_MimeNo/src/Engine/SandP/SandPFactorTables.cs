/*
 * Supplies the fixed inputs of a capital model as public static readonly fields of an internal
 * static class, with no methods: one const scalar, nested double arrays of shock factors,
 * correlation matrices, a grid of rating strings and two lists of SandPNonLifeLine records.
 * Callers reach every factor by index position or by searching the line lists, so array shapes and
 * orderings are the contract. Bonds nests four deep as [4][5][8][4]; for example,
 * Bonds[0][1][2][0] is 0.0083. Most four-entry vectors and innermost rows never rise from left to
 * right. Static readonly fixes only the array references, so writing to an element changes it for
 * every caller in the process.
 */
namespace MimeNo.Engine.SandP;

/// <summary>
/// Factor settings and constant arrays reproduced from the supplied S&amp;P ALVIRIO v7.1 model.
///
/// Dimensions are documented inline:
/// - shock heights are: AAA, AA, A, BBB, BB, B, CCC and Non-Rated;
/// - split investment shock rows are: 1-5, 5-10, 10-20 and 20+ year duration buckets;
/// - split investment shock columns are: AAA/AA, A, BBB/BB and B/Not-Rated rating columns;
/// - non-life line vectors follow the exact model row order shown in Tables 22 to 27;
/// - correlation vectors and matrices are ordered as in Tables 46 to 50 and Tables 54 to 57.
/// </summary>
internal static class SandPFactorTables
{
    /// <summary>
    /// A single scalar kept outside the correlation matrices below. Because it is a const rather
    /// than a static readonly field, its value is compiled into each place that reads it. Changing
    /// it therefore takes effect only after those callers are rebuilt, unlike edits to the arrays
    /// in this class.
    /// </summary>
    public const double PremiumReserveCorrelation = 0.75;

    /// <summary>
    /// Table 22, bond shocks.
    /// </summary>
    public static readonly double[][][][] Bonds =
    [
        new[]
        {
            new[]
            {
                new[] { 0.0007, 0.0006, 0.0005, 0.0004 },
                new[] { 0.0020, 0.0015, 0.0012, 0.0010 },
                new[] { 0.0035, 0.0027, 0.0022, 0.0018 },
                new[] { 0.0048, 0.0038, 0.0031, 0.0025 },
                new[] { 0.0126, 0.0100, 0.0080, 0.0066 },
                new[] { 0.0350, 0.0276, 0.0221, 0.0184 },
                new[] { 0.2777, 0.2192, 0.1754, 0.1461 },
                new[] { 0.4400, 0.4100, 0.3800, 0.3500 },
            },
            new[]
            {
                new[] { 0.0018, 0.0015, 0.0012, 0.0010 },
                new[] { 0.0046, 0.0036, 0.0029, 0.0024 },
                new[] { 0.0083, 0.0066, 0.0053, 0.0044 },
                new[] { 0.0170, 0.0135, 0.0108, 0.0090 },
                new[] { 0.0471, 0.0372, 0.0297, 0.0248 },
                new[] { 0.0925, 0.0730, 0.0584, 0.0487 },
                new[] { 0.4400, 0.3603, 0.2882, 0.2402 },
                new[] { 0.4400, 0.4100, 0.3800, 0.3500 },
            },
            new[]
            {
                new[] { 0.0037, 0.0029, 0.0023, 0.0019 },
                new[] { 0.0097, 0.0076, 0.0061, 0.0051 },
                new[] { 0.0132, 0.0104, 0.0083, 0.0070 },
                new[] { 0.0270, 0.0213, 0.0171, 0.0142 },
                new[] { 0.0643, 0.0508, 0.0406, 0.0339 },
                new[] { 0.0995, 0.0786, 0.0628, 0.0524 },
                new[] { 0.4400, 0.3694, 0.2955, 0.2463 },
                new[] { 0.4400, 0.4100, 0.3800, 0.3500 },
            },
            new[]
            {
                new[] { 0.0053, 0.0042, 0.0033, 0.0028 },
                new[] { 0.0119, 0.0094, 0.0075, 0.0062 },
                new[] { 0.0176, 0.0139, 0.0111, 0.0093 },
                new[] { 0.0316, 0.0249, 0.0199, 0.0166 },
                new[] { 0.0669, 0.0528, 0.0423, 0.0352 },
                new[] { 0.0995, 0.0786, 0.0628, 0.0524 },
                new[] { 0.4400, 0.3742, 0.2994, 0.2495 },
                new[] { 0.4400, 0.4100, 0.3800, 0.3500 },
            },
            new[]
            {
                new[] { 0.0085, 0.0067, 0.0054, 0.0045 },
                new[] { 0.0137, 0.0109, 0.0087, 0.0072 },
                new[] { 0.0192, 0.0152, 0.0121, 0.0101 },
                new[] { 0.0316, 0.0249, 0.0199, 0.0166 },
                new[] { 0.0669, 0.0528, 0.0423, 0.0352 },
                new[] { 0.0995, 0.0786, 0.0628, 0.0524 },
                new[] { 0.4400, 0.3742, 0.2994, 0.2495 },
                new[] { 0.4400, 0.4100, 0.3800, 0.3500 },
            },
        },
        new[]
        {
            new[]
            {
                new[] { 0.0014, 0.0011, 0.0009, 0.0007 },
                new[] { 0.0036, 0.0029, 0.0023, 0.0019 },
                new[] { 0.0064, 0.0051, 0.0041, 0.0034 },
                new[] { 0.0090, 0.0071, 0.0057, 0.0047 },
                new[] { 0.0234, 0.0185, 0.0148, 0.0123 },
                new[] { 0.0649, 0.0512, 0.0410, 0.0342 },
                new[] { 0.5157, 0.4071, 0.3257, 0.2714 },
                new[] { 0.7200, 0.7000, 0.6700, 0.6500 },
            },
            new[]
            {
                new[] { 0.0034, 0.0027, 0.0022, 0.0018 },
                new[] { 0.0085, 0.0067, 0.0054, 0.0045 },
                new[] { 0.0155, 0.0122, 0.0098, 0.0081 },
                new[] { 0.0316, 0.0250, 0.0200, 0.0167 },
                new[] { 0.0874, 0.0690, 0.0552, 0.0460 },
                new[] { 0.1718, 0.1356, 0.1085, 0.0904 },
                new[] { 0.7200, 0.6691, 0.5353, 0.4461 },
                new[] { 0.7200, 0.7000, 0.6700, 0.6500 },
            },
            new[]
            {
                new[] { 0.0068, 0.0054, 0.0043, 0.0036 },
                new[] { 0.0179, 0.0142, 0.0113, 0.0094 },
                new[] { 0.0245, 0.0194, 0.0155, 0.0129 },
                new[] { 0.0502, 0.0396, 0.0317, 0.0264 },
                new[] { 0.1195, 0.0943, 0.0755, 0.0629 },
                new[] { 0.1848, 0.1459, 0.1167, 0.0973 },
                new[] { 0.7200, 0.6861, 0.5489, 0.4574 },
                new[] { 0.7200, 0.7000, 0.6700, 0.6500 },
            },
            new[]
            {
                new[] { 0.0098, 0.0078, 0.0062, 0.0052 },
                new[] { 0.0220, 0.0174, 0.0139, 0.0116 },
                new[] { 0.0327, 0.0258, 0.0206, 0.0172 },
                new[] { 0.0586, 0.0463, 0.0370, 0.0308 },
                new[] { 0.1243, 0.0981, 0.0785, 0.0654 },
                new[] { 0.1848, 0.1459, 0.1167, 0.0973 },
                new[] { 0.7200, 0.6950, 0.5560, 0.4633 },
                new[] { 0.7200, 0.7000, 0.6700, 0.6500 },
            },
            new[]
            {
                new[] { 0.0158, 0.0125, 0.0100, 0.0083 },
                new[] { 0.0255, 0.0202, 0.0161, 0.0134 },
                new[] { 0.0357, 0.0282, 0.0225, 0.0188 },
                new[] { 0.0586, 0.0463, 0.0370, 0.0308 },
                new[] { 0.1243, 0.0981, 0.0785, 0.0654 },
                new[] { 0.1848, 0.1459, 0.1167, 0.0973 },
                new[] { 0.7200, 0.6950, 0.5560, 0.4633 },
                new[] { 0.7200, 0.7000, 0.6700, 0.6500 },
            },
        },
        new[]
        {
            new[]
            {
                new[] { 0.0018, 0.0014, 0.0011, 0.0009 },
                new[] { 0.0048, 0.0038, 0.0030, 0.0025 },
                new[] { 0.0084, 0.0066, 0.0053, 0.0044 },
                new[] { 0.0117, 0.0093, 0.0074, 0.0062 },
                new[] { 0.0307, 0.0242, 0.0194, 0.0161 },
                new[] { 0.0849, 0.0670, 0.0536, 0.0447 },
                new[] { 0.6744, 0.5324, 0.4259, 0.3549 },
                new[] { 0.8800, 0.8700, 0.8600, 0.8500 },
            },
            new[]
            {
                new[] { 0.0045, 0.0035, 0.0028, 0.0024 },
                new[] { 0.0112, 0.0088, 0.0071, 0.0059 },
                new[] { 0.0202, 0.0160, 0.0128, 0.0107 },
                new[] { 0.0414, 0.0327, 0.0261, 0.0218 },
                new[] { 0.1143, 0.0903, 0.0722, 0.0602 },
                new[] { 0.2246, 0.1773, 0.1419, 0.1182 },
                new[] { 0.8800, 0.8700, 0.7000, 0.5833 },
                new[] { 0.8800, 0.8700, 0.8600, 0.8500 },
            },
            new[]
            {
                new[] { 0.0089, 0.0070, 0.0056, 0.0047 },
                new[] { 0.0235, 0.0185, 0.0148, 0.0124 },
                new[] { 0.0321, 0.0253, 0.0203, 0.0169 },
                new[] { 0.0656, 0.0518, 0.0414, 0.0345 },
                new[] { 0.1562, 0.1234, 0.0987, 0.0822 },
                new[] { 0.2417, 0.1908, 0.1526, 0.1272 },
                new[] { 0.8800, 0.8700, 0.7177, 0.5981 },
                new[] { 0.8800, 0.8700, 0.8600, 0.8500 },
            },
            new[]
            {
                new[] { 0.0129, 0.0102, 0.0081, 0.0068 },
                new[] { 0.0288, 0.0227, 0.0182, 0.0152 },
                new[] { 0.0427, 0.0337, 0.0270, 0.0225 },
                new[] { 0.0766, 0.0605, 0.0484, 0.0403 },
                new[] { 0.1625, 0.1283, 0.1027, 0.0855 },
                new[] { 0.2417, 0.1908, 0.1526, 0.1272 },
                new[] { 0.8800, 0.8700, 0.7271, 0.6059 },
                new[] { 0.8800, 0.8700, 0.8600, 0.8500 },
            },
            new[]
            {
                new[] { 0.0206, 0.0163, 0.0130, 0.0109 },
                new[] { 0.0334, 0.0264, 0.0211, 0.0176 },
                new[] { 0.0466, 0.0368, 0.0295, 0.0246 },
                new[] { 0.0766, 0.0605, 0.0484, 0.0403 },
                new[] { 0.1625, 0.1283, 0.1027, 0.0855 },
                new[] { 0.2417, 0.1908, 0.1526, 0.1272 },
                new[] { 0.8800, 0.8700, 0.7271, 0.6059 },
                new[] { 0.8800, 0.8700, 0.8600, 0.8500 },
            },
        },
        new[]
        {
            new[]
            {
                new[] { 0.0008, 0.0006, 0.0005, 0.0004 },
                new[] { 0.0025, 0.0020, 0.0016, 0.0013 },
                new[] { 0.0093, 0.0074, 0.0059, 0.0049 },
                new[] { 0.0120, 0.0095, 0.0076, 0.0063 },
                new[] { 0.0415, 0.0328, 0.0262, 0.0219 },
                new[] { 0.1225, 0.0967, 0.0774, 0.0645 },
                new[] { 0.8330, 0.6577, 0.5261, 0.4384 },
                new[] { 1.0000, 1.0000, 1.0000, 1.0000 },
            },
            new[]
            {
                new[] { 0.0019, 0.0015, 0.0012, 0.0010 },
                new[] { 0.0058, 0.0046, 0.0037, 0.0031 },
                new[] { 0.0218, 0.0172, 0.0138, 0.0115 },
                new[] { 0.0413, 0.0326, 0.0261, 0.0217 },
                new[] { 0.1558, 0.1230, 0.0984, 0.0820 },
                new[] { 0.3285, 0.2594, 0.2075, 0.1729 },
                new[] { 1.0000, 1.0000, 0.8647, 0.7206 },
                new[] { 1.0000, 1.0000, 1.0000, 1.0000 },
            },
            new[]
            {
                new[] { 0.0039, 0.0031, 0.0025, 0.0021 },
                new[] { 0.0125, 0.0099, 0.0079, 0.0066 },
                new[] { 0.0357, 0.0281, 0.0225, 0.0188 },
                new[] { 0.0671, 0.0530, 0.0424, 0.0353 },
                new[] { 0.2229, 0.1760, 0.1408, 0.1173 },
                new[] { 0.3661, 0.2890, 0.2312, 0.1927 },
                new[] { 1.0000, 1.0000, 0.8866, 0.7388 },
                new[] { 1.0000, 1.0000, 1.0000, 1.0000 },
            },
            new[]
            {
                new[] { 0.0057, 0.0045, 0.0036, 0.0030 },
                new[] { 0.0156, 0.0123, 0.0099, 0.0082 },
                new[] { 0.0491, 0.0387, 0.0310, 0.0258 },
                new[] { 0.0803, 0.0634, 0.0507, 0.0423 },
                new[] { 0.2403, 0.1897, 0.1517, 0.1265 },
                new[] { 0.3661, 0.2890, 0.2312, 0.1927 },
                new[] { 1.0000, 1.0000, 0.8981, 0.7485 },
                new[] { 1.0000, 1.0000, 1.0000, 1.0000 },
            },
            new[]
            {
                new[] { 0.0092, 0.0073, 0.0058, 0.0049 },
                new[] { 0.0186, 0.0147, 0.0118, 0.0098 },
                new[] { 0.0556, 0.0439, 0.0351, 0.0292 },
                new[] { 0.0818, 0.0646, 0.0516, 0.0430 },
                new[] { 0.2403, 0.1897, 0.1517, 0.1265 },
                new[] { 0.3661, 0.2890, 0.2312, 0.1927 },
                new[] { 1.0000, 1.0000, 0.8981, 0.7485 },
                new[] { 1.0000, 1.0000, 1.0000, 1.0000 },
            },
        },
    ];

    /// <summary>
    /// Table 23, commercial mortgages by LTV bucket and property type.
    /// </summary>
    public static readonly double[][][] CommercialMortgages =
    [
        new[]
        {
            new[] { 0.048, 0.067, 0.095, 0.286, 0.349, 0.699 },
            new[] { 0.055, 0.077, 0.110, 0.330, 0.403, 0.806 },
            new[] { 0.060, 0.084, 0.119, 0.358, 0.438, 0.876 },
        },
        new[]
        {
            new[] { 0.037, 0.051, 0.073, 0.220, 0.301, 0.602 },
            new[] { 0.044, 0.062, 0.089, 0.267, 0.365, 0.730 },
            new[] { 0.050, 0.069, 0.099, 0.297, 0.406, 0.813 },
        },
        new[]
        {
            new[] { 0.027, 0.038, 0.055, 0.164, 0.254, 0.508 },
            new[] { 0.035, 0.050, 0.071, 0.212, 0.328, 0.656 },
            new[] { 0.041, 0.057, 0.081, 0.243, 0.376, 0.752 },
        },
        new[]
        {
            new[] { 0.021, 0.030, 0.043, 0.129, 0.220, 0.439 },
            new[] { 0.029, 0.041, 0.059, 0.176, 0.301, 0.602 },
            new[] { 0.035, 0.048, 0.069, 0.207, 0.354, 0.708 },
        },
    ];

    /// <summary>
    /// Table 24, residential mortgages by LTV bucket and arrears bucket.
    /// </summary>
    public static readonly double[][] ResidentialMortgages =
    [
        new[] { 0.033, 0.038, 0.042 },
        new[] { 0.026, 0.031, 0.034 },
        new[] { 0.019, 0.025, 0.028 },
        new[] { 0.015, 0.020, 0.024 },
    ];

    /// <summary>
    /// Table 24 non-performing residential mortgages shock.
    /// </summary>
    public static readonly double[] ResidentialNonPerforming = [0.35, 0.30, 0.25, 0.20];

    /// <summary>
    /// Table 25, reinsurance shocks by duration bucket and reinsurer rating.
    /// </summary>
    public static readonly double[][] Reinsurance =
    [
        new[] { 0.0052, 0.0041, 0.0033, 0.0028 },
        new[] { 0.0138, 0.0109, 0.0087, 0.0073 },
        new[] { 0.0189, 0.0149, 0.0119, 0.0099 },
        new[] { 0.0386, 0.0305, 0.0244, 0.0203 },
        new[] { 0.0919, 0.0726, 0.0580, 0.0484 },
        new[] { 0.1421, 0.1122, 0.0898, 0.0748 },
        new[] { 0.5800, 0.5277, 0.4222, 0.3518 },
        new[] { 0.5800, 0.5500, 0.5300, 0.5000 },
    ];

    /// <summary>
    /// Table 25, contingent/finite reinsurance vector: AAA/AA, A, BBB, BB.
    /// </summary>
    public static readonly double[] ContingentReinsurance = [0.0119, 0.0094, 0.0075, 0.0063];

    /// <summary>
    /// Table 25, bank deposits by ceding undertaking rating.
    /// </summary>
    public static readonly double[][] BankDeposits =
    [
        new[] { 0.0030, 0.0024, 0.0019, 0.0016 },
        new[] { 0.0078, 0.0062, 0.0049, 0.0041 },
        new[] { 0.0216, 0.0171, 0.0137, 0.0114 },
        new[] { 0.1719, 0.1357, 0.1086, 0.0905 },
    ];

    /// <summary>
    /// A plain four-entry vector on the same column positions as the other single-row factor
    /// vectors, so one column index selects one factor; for example, index 2 gives 0.0044. The
    /// values fall from 0.0069 to 0.0036. The vector must keep exactly four entries, or a column
    /// index of 3 used elsewhere in this class throws IndexOutOfRangeException here.
    /// </summary>
    public static readonly double[] DepositsWithCedents = [0.0069, 0.0054, 0.0044, 0.0036];
    /// <summary>
    /// Another four-entry vector on the same column positions. Its values step down by 0.020, 0.015
    /// and 0.010 from 0.0950 to 0.0500. At index 0 it is about 13.8 times DepositsWithCedents at
    /// the same index (0.0950 against 0.0069).
    /// </summary>
    public static readonly double[] OtherChargeable = [0.0950, 0.0750, 0.0600, 0.0500];

    /// <summary>
    /// Table 26/27, equity shocks by geography for listed, unlisted, infrastructure and strategic/alternative equity.
    /// </summary>
    public static readonly double[][] EquityListed =
    [
        new[] { 0.55, 0.50, 0.45, 0.40 },
        new[] { 0.66, 0.60, 0.54, 0.48 },
        new[] { 0.77, 0.70, 0.63, 0.56 },
        new[] { 0.88, 0.80, 0.72, 0.64 },
    ];

    /// <summary>
    /// Has the same 4x4 shape and index order as EquityListed, and each of its rows equals the next
    /// row of EquityListed. Row 0 here matches row 1 there, rows 1 and 2 match rows 2 and 3, and
    /// the last row (0.99, 0.90, 0.81, 0.72) continues the step. A caller that reads both tables
    /// with the same [row][column] therefore always gets a value here that is larger than the
    /// listed one.
    /// </summary>
    public static readonly double[][] EquityUnlisted =
    [
        new[] { 0.66, 0.60, 0.54, 0.48 },
        new[] { 0.77, 0.70, 0.63, 0.56 },
        new[] { 0.88, 0.80, 0.72, 0.64 },
        new[] { 0.99, 0.90, 0.81, 0.72 },
    ];

    /// <summary>
    /// Has only two rows, while the other equity and real-estate tables have four, so a row index
    /// of 2 or 3 that is valid elsewhere throws IndexOutOfRangeException here. Row 0 sits below
    /// EquityListed row 0 (0.48 against 0.55 at column 0). Row 1 lies between EquityListed rows 1
    /// and 2 at every column; for example, 0.69 falls between 0.66 and 0.77.
    /// </summary>
    public static readonly double[][] EquityInfrastructure =
    [
        new[] { 0.48, 0.44, 0.39, 0.35 },
        new[] { 0.69, 0.63, 0.56, 0.50 },
    ];

    /// <summary>
    /// A 4x4 table whose first column rises down the rows from 0.15 to 0.35, while each row falls
    /// from left to right; for example, RealEstateInvestment[2][1] is 0.27.
    /// </summary>
    public static readonly double[][] RealEstateInvestment =
    [
        new[] { 0.15, 0.13, 0.11, 0.09 },
        new[] { 0.20, 0.18, 0.15, 0.12 },
        new[] { 0.30, 0.27, 0.24, 0.20 },
        new[] { 0.35, 0.31, 0.27, 0.24 },
    ];

    /// <summary>
    /// Has the same shape and index order as RealEstateInvestment and is larger at every position
    /// by a gap that depends only on the column. The gap is 0.08 in column 0, 0.07 in column 1,
    /// 0.06 in column 2 and 0.05 in column 3 in all four rows. For example, [0][0] is 0.23 against
    /// 0.15, and [3][3] is 0.29 against 0.24.
    /// </summary>
    public static readonly double[][] RealEstateOwnerOccupied =
    [
        new[] { 0.23, 0.20, 0.17, 0.14 },
        new[] { 0.28, 0.25, 0.21, 0.17 },
        new[] { 0.38, 0.34, 0.30, 0.25 },
        new[] { 0.43, 0.38, 0.33, 0.29 },
    ];

    /// <summary>
    /// A [5][2][4] table whose values are basis points rather than fractions. For example, 275 at
    /// [2][0][0] becomes 0.0275 after division by 10,000, so combining it with the fractional
    /// tables without that division overstates the stress ten-thousandfold. In every pair, the
    /// second row is lower than the first at each column (130 against 120 at [0][*][0]). The first
    /// column rises from 130 to 490 across the five outer entries. The inner arrays are typed new
    /// double[] so the integer literals become doubles.
    /// </summary>
    public static readonly double[][][] YieldStressBp =
    [
        new[] { new double[] { 130, 115, 105, 95 }, new double[] { 120, 105, 95, 85 } },
        new[] { new double[] { 180, 160, 145, 135 }, new double[] { 170, 150, 135, 120 } },
        new[] { new double[] { 275, 250, 220, 205 }, new double[] { 255, 225, 195, 175 } },
        new[] { new double[] { 365, 330, 295, 270 }, new double[] { 330, 290, 250, 225 } },
        new[] { new double[] { 490, 450, 400, 370 }, new double[] { 470, 410, 350, 320 } },
    ];

    /// <summary>
    /// Six ascending year values that step by one up to 5 and then jump to 7. Nothing here clamps a
    /// lookup, so any search over this array must handle values below 1 or above 7 itself. Its six
    /// entries do not line up with the five outer entries of YieldStressBp.
    /// </summary>
    public static readonly double[] DurationMismatchYears = [1, 2, 3, 4, 5, 7];

    /// <summary>
    /// Each SandPNonLifeLine is built from a region, a display name, an identifier, a category, a
    /// four-entry factor vector and a final name, and rows are grouped by region in the order EMEA,
    /// US, Canada, Asia-Pacific, Latin America. Identifiers such as GeneralLiability, Credit or
    /// Other recur in several regions, so a search by identifier must also match the region. The
    /// final argument usually repeats the display name, but for US Excess workers' compensation,
    /// A&amp;H stop-loss reinsurance and the US health sub-lines it names another line. In every
    /// row it equals the display name of a ReserveLines entry in the same region.
    /// </summary>
    public static readonly SandPNonLifeLine[] PremiumLines =
    [
        new("EMEA", "General liability", "GeneralLiability", "Liability", [0.578, 0.490, 0.420, 0.350], "General liability"),
        new("EMEA", "Workers' compensation", "WorkersCompensation", "Liability", [0.330, 0.280, 0.240, 0.200], "Workers' compensation"),
        new("EMEA", "Fire and other damage to property", "FireAndOtherDamageToProperty", "Property", [0.330, 0.280, 0.240, 0.200], "Fire and other damage to property"),
        new("EMEA", "Motor vehicle liability", "MotorVehicleLiability", "Motor", [0.330, 0.280, 0.240, 0.200], "Motor vehicle liability"),
        new("EMEA", "Other motor", "OtherMotor", "Motor", [0.248, 0.210, 0.180, 0.150], "Other motor"),
        new("EMEA", "Credit and suretyship", "CreditAndSuretyship", "Financial", [0.495, 0.420, 0.360, 0.300], "Credit and suretyship"),
        new("EMEA", "Miscellaneous financial loss", "MiscellaneousFinancialLoss", "Financial", [0.578, 0.490, 0.420, 0.350], "Miscellaneous financial loss"),
        new("EMEA", "Health and medical expense insurance", "HealthAndMedicalExpenseInsurance", "Health", [0.165, 0.140, 0.120, 0.100], "Health and medical expense insurance"),
        new("EMEA", "Marine, aviation, and transport", "MarineAviationAndTransport", "MAT", [0.660, 0.560, 0.480, 0.400], "Marine, aviation, and transport"),
        new("EMEA", "Marine protection and indemnity", "MarineProtectionAndIndemnity", "MAT", [0.495, 0.420, 0.360, 0.300], "Marine protection and indemnity"),
        new("EMEA", "Assistance", "Assistance", "Other", [0.413, 0.350, 0.300, 0.250], "Assistance"),
        new("EMEA", "Income protection", "IncomeProtection", "Other", [0.330, 0.280, 0.240, 0.200], "Income protection"),
        new("EMEA", "Legal expense", "LegalExpense", "Other", [0.330, 0.280, 0.240, 0.200], "Legal expense"),
        new("EMEA", "Other", "Other", "Other", [0.990, 0.840, 0.720, 0.600], "Other"),
        new("US", "Excess workers' compensation", "ExcessWorkersCompensation", "Liability", [0.825, 0.700, 0.600, 0.500], "Workers' compensation"),
        new("US", "Medical malpractice - claims made", "MedicalMalpracticeClaimsMade", "Liability", [0.578, 0.490, 0.420, 0.350], "Medical malpractice - claims made"),
        new("US", "Medical malpractice - occurrence", "MedicalMalpracticeOccurrence", "Liability", [0.825, 0.700, 0.600, 0.500], "Medical malpractice - occurrence"),
        new("US", "Other liability - claims made", "OtherLiabilityClaimsMade", "Liability", [0.165, 0.140, 0.120, 0.100], "Other liability - claims made"),
        new("US", "Other liability - occurrence", "OtherLiabilityOccurrence", "Liability", [0.248, 0.210, 0.180, 0.150], "Other liability - occurrence"),
        new("US", "Product liability - claims made", "ProductLiabilityClaimsMade", "Liability", [0.578, 0.490, 0.420, 0.350], "Product liability - claims made"),
        new("US", "Product liability - occurrence", "ProductLiabilityOccurrence", "Liability", [0.330, 0.280, 0.240, 0.200], "Product liability - occurrence"),
        new("US", "Workers' compensation", "WorkersCompensation", "Liability", [0.248, 0.210, 0.180, 0.150], "Workers' compensation"),
        new("US", "Boiler and machinery", "BoilerAndMachinery", "Property", [0.413, 0.350, 0.300, 0.250], "Boiler and machinery"),
        new("US", "Commercial multiperil", "CommercialMultiperil", "Property", [0.248, 0.210, 0.180, 0.150], "Commercial multiperil"),
        new("US", "Homeowner/farmowner multiperil", "HomeownerFarmownerMultiperil", "Property", [0.413, 0.350, 0.300, 0.250], "Homeowner/farmowner multiperil"),
        new("US", "Special property (fire, allied lines, inland marine, earthquake, burglary and theft)", "SpecialProperty", "Property", [0.413, 0.350, 0.300, 0.250], "Special property (fire, allied lines, inland marine, earthquake, burglary and theft)"),
        new("US", "Auto physical damage", "AutoPhysicalDamage", "Motor", [0.248, 0.210, 0.180, 0.150], "Auto physical damage"),
        new("US", "Commercial auto liability", "CommercialAutoLiability", "Motor", [0.248, 0.210, 0.180, 0.150], "Commercial auto liability"),
        new("US", "Private passenger auto liability", "PrivatePassengerAutoLiability", "Motor", [0.248, 0.210, 0.180, 0.150], "Private passenger auto liability"),
        new("US", "Credit", "Credit", "Financial", [0.495, 0.420, 0.360, 0.300], "Credit"),
        new("US", "Fidelity/surety", "FidelitySurety", "Financial", [0.248, 0.210, 0.180, 0.150], "Fidelity/surety"),
        new("US", "Financial guaranty", "FinancialGuaranty", "Financial", [0.990, 0.840, 0.720, 0.600], "Financial guaranty"),
        new("US", "A&H stop-loss reinsurance", "AAndHStopLossReinsurance", "Health", [0.413, 0.350, 0.300, 0.250], "Accident and health"),
        new("US", "Accident and health", "AccidentAndHealth", "Health", [0.330, 0.280, 0.240, 0.200], "Accident and health"),
        new("US", "Administrative services only/administrative services contract", "AdministrativeServicesOnly", "Health", [0.083, 0.070, 0.060, 0.050], "U.S. health reserves"),
        new("US", "Full risk and experience rated group and individual health", "FullRiskAndExperienceRatedHealth", "Health", [0.124, 0.105, 0.090, 0.075], "U.S. health reserves"),
        new("US", "Dental and vision", "DentalAndVision", "Health", [0.083, 0.070, 0.060, 0.050], "U.S. health reserves"),
        new("US", "Federal employee health benefit program", "FederalEmployeeHealthBenefitProgram", "Health", [0.041, 0.035, 0.030, 0.025], "U.S. health reserves"),
        new("US", "Hospital indemnity, accidental death and dismemberment, specified disease, and other limited benefits", "HospitalIndemnityAndLimitedBenefits", "Health", [0.124, 0.105, 0.090, 0.075], "U.S. health reserves"),
        new("US", "Medicare and Medicaid", "MedicareAndMedicaid", "Health", [0.124, 0.105, 0.090, 0.075], "U.S. health reserves"),
        new("US", "Medicare Part D (all other)", "MedicarePartDAllOther", "Health", [0.165, 0.140, 0.120, 0.100], "U.S. health reserves"),
        new("US", "Medicare Part D (risk corridor only)", "MedicarePartDRiskCorridorOnly", "Health", [0.124, 0.105, 0.090, 0.075], "U.S. health reserves"),
        new("US", "Medicare Part D (risk corridor and reinsurance)", "MedicarePartDRiskCorridorAndReinsurance", "Health", [0.083, 0.070, 0.060, 0.050], "U.S. health reserves"),
        new("US", "Medicare supplemental", "MedicareSupplemental", "Health", [0.124, 0.105, 0.090, 0.075], "U.S. health reserves"),
        new("US", "Other health", "OtherHealth", "Health", [0.165, 0.140, 0.120, 0.100], "U.S. health reserves"),
        new("US", "Aircraft", "Aircraft", "MAT", [0.660, 0.560, 0.480, 0.400], "Aircraft"),
        new("US", "Marine protection and indemnity", "MarineProtectionAndIndemnity", "MAT", [0.495, 0.420, 0.360, 0.300], "Marine protection and indemnity"),
        new("US", "Ocean marine", "OceanMarine", "MAT", [0.330, 0.280, 0.240, 0.200], "Ocean marine"),
        new("US", "Title", "Title", "Other", [0.248, 0.210, 0.180, 0.150], "Title"),
        new("US", "Warranty", "Warranty", "Other", [0.330, 0.280, 0.240, 0.200], "Warranty"),
        new("US", "Other", "Other", "Other", [0.990, 0.840, 0.720, 0.600], "Other"),
        new("Canada", "Liability", "Liability", "Liability", [0.495, 0.420, 0.360, 0.300], "Liability"),
        new("Canada", "Boiler and machinery", "BoilerAndMachinery", "Property", [0.330, 0.280, 0.240, 0.200], "Boiler and machinery"),
        new("Canada", "Commercial property", "CommercialProperty", "Property", [0.330, 0.280, 0.240, 0.200], "Commercial property"),
        new("Canada", "Hail", "Hail", "Property", [0.413, 0.350, 0.300, 0.250], "Hail"),
        new("Canada", "Personal property", "PersonalProperty", "Property", [0.330, 0.280, 0.240, 0.200], "Personal property"),
        new("Canada", "Auto - liability", "AutoLiability", "Motor", [0.330, 0.280, 0.240, 0.200], "Auto - liability"),
        new("Canada", "Auto - other", "AutoOther", "Motor", [0.330, 0.280, 0.240, 0.200], "Auto - other"),
        new("Canada", "Auto - personal accident", "AutoPersonalAccident", "Motor", [0.330, 0.280, 0.240, 0.200], "Auto - personal accident"),
        new("Canada", "Credit", "Credit", "Financial", [0.495, 0.420, 0.360, 0.300], "Credit"),
        new("Canada", "Credit protection", "CreditProtection", "Financial", [0.495, 0.420, 0.360, 0.300], "Credit protection"),
        new("Canada", "Fidelity", "Fidelity", "Financial", [0.413, 0.350, 0.300, 0.250], "Fidelity"),
        new("Canada", "Surety", "Surety", "Financial", [0.413, 0.350, 0.300, 0.250], "Surety"),
        new("Canada", "Accident and sickness (excluding supplementary health, disability income)", "AccidentAndSickness", "Health", [0.330, 0.280, 0.240, 0.200], "Accident and sickness (excluding supplementary health, disability income)"),
        new("Canada", "Supplementary health", "SupplementaryHealth", "Health", [0.248, 0.210, 0.180, 0.150], "Supplementary health"),
        new("Canada", "Aircraft", "Aircraft", "MAT", [0.495, 0.420, 0.360, 0.300], "Aircraft"),
        new("Canada", "Marine", "Marine", "MAT", [0.330, 0.280, 0.240, 0.200], "Marine"),
        new("Canada", "Marine protection and indemnity", "MarineProtectionAndIndemnity", "MAT", [0.495, 0.420, 0.360, 0.300], "Marine protection and indemnity"),
        new("Canada", "Legal expense", "LegalExpense", "Other", [0.495, 0.420, 0.360, 0.300], "Legal expense"),
        new("Canada", "Other approved products", "OtherApprovedProducts", "Other", [0.413, 0.350, 0.300, 0.250], "Other approved products"),
        new("Canada", "Title", "Title", "Other", [0.248, 0.210, 0.180, 0.150], "Title"),
        new("Canada", "Warranty", "Warranty", "Other", [0.330, 0.280, 0.240, 0.200], "Warranty"),
        new("Canada", "Other", "Other", "Other", [0.990, 0.840, 0.720, 0.600], "Other"),
        new("Asia-Pacific", "Employers' liability", "EmployersLiability", "Liability", [0.248, 0.210, 0.180, 0.150], "Employers' liability"),
        new("Asia-Pacific", "General liability", "GeneralLiability", "Liability", [0.330, 0.280, 0.240, 0.200], "General liability"),
        new("Asia-Pacific", "Professional indemnity", "ProfessionalIndemnity", "Liability", [0.330, 0.280, 0.240, 0.200], "Professional indemnity"),
        new("Asia-Pacific", "Public and product liability", "PublicAndProductLiability", "Liability", [0.413, 0.350, 0.300, 0.250], "Public and product liability"),
        new("Asia-Pacific", "Commercial property", "CommercialProperty", "Property", [0.330, 0.280, 0.240, 0.200], "Commercial property"),
        new("Asia-Pacific", "Domestic property", "DomesticProperty", "Property", [0.330, 0.280, 0.240, 0.200], "Domestic property"),
        new("Asia-Pacific", "Engineering", "Engineering", "Property", [0.495, 0.420, 0.360, 0.300], "Engineering"),
        new("Asia-Pacific", "Commercial motor - Australia and New Zealand", "CommercialMotorAustraliaAndNewZealand", "Motor", [0.165, 0.140, 0.120, 0.100], "Commercial motor - Australia and New Zealand"),
        new("Asia-Pacific", "Domestic motor - Australia and New Zealand", "DomesticMotorAustraliaAndNewZealand", "Motor", [0.124, 0.105, 0.090, 0.075], "Domestic motor - Australia and New Zealand"),
        new("Asia-Pacific", "Motor - all inclusive", "MotorAllInclusive", "Motor", [0.330, 0.280, 0.240, 0.200], "Motor - all inclusive"),
        new("Asia-Pacific", "Motor - Japan and Taiwan", "MotorJapanAndTaiwan", "Motor", [0.165, 0.140, 0.120, 0.100], "Motor - Japan and Taiwan"),
        new("Asia-Pacific", "Third-party liability motor", "ThirdPartyLiabilityMotor", "Motor", [0.330, 0.280, 0.240, 0.200], "Third-party liability motor"),
        new("Asia-Pacific", "Consumer credit", "ConsumerCredit", "Financial", [0.248, 0.210, 0.180, 0.150], "Consumer credit"),
        new("Asia-Pacific", "Credit", "Credit", "Financial", [0.825, 0.700, 0.600, 0.500], "Credit"),
        new("Asia-Pacific", "Accident and health", "AccidentAndHealth", "Health", [0.165, 0.140, 0.120, 0.100], "Accident and health"),
        new("Asia-Pacific", "Health", "Health", "Health", [0.124, 0.105, 0.090, 0.075], "Health"),
        new("Asia-Pacific", "Marine, aviation - cargo", "MarineAviationCargo", "MAT", [0.330, 0.280, 0.240, 0.200], "Marine, aviation - cargo"),
        new("Asia-Pacific", "Marine, aviation - hull", "MarineAviationHull", "MAT", [0.660, 0.560, 0.480, 0.400], "Marine, aviation - hull"),
        new("Asia-Pacific", "Marine protection and indemnity", "MarineProtectionAndIndemnity", "MAT", [0.495, 0.420, 0.360, 0.300], "Marine protection and indemnity"),
        new("Asia-Pacific", "Travel", "Travel", "Other", [0.248, 0.210, 0.180, 0.150], "Travel"),
        new("Asia-Pacific", "Other", "Other", "Other", [0.990, 0.840, 0.720, 0.600], "Other"),
        new("Latin America", "Employers' liability", "EmployersLiability", "Liability", [0.330, 0.280, 0.240, 0.200], "Employers' liability"),
        new("Latin America", "General liability", "GeneralLiability", "Liability", [0.330, 0.280, 0.240, 0.200], "General liability"),
        new("Latin America", "Professional indemnity", "ProfessionalIndemnity", "Liability", [0.495, 0.420, 0.360, 0.300], "Professional indemnity"),
        new("Latin America", "Commercial property", "CommercialProperty", "Property", [0.990, 0.840, 0.720, 0.600], "Commercial property"),
        new("Latin America", "Domestic property", "DomesticProperty", "Property", [0.413, 0.350, 0.300, 0.250], "Domestic property"),
        new("Latin America", "Mexico farm and ranch", "MexicoFarmAndRanch", "Property", [0.990, 0.840, 0.720, 0.600], "Mexico farm and ranch"),
        new("Latin America", "Property all inclusive", "PropertyAllInclusive", "Property", [0.413, 0.350, 0.300, 0.250], "Property all inclusive"),
        new("Latin America", "Motor all inclusive", "MotorAllInclusive", "Motor", [0.165, 0.140, 0.120, 0.100], "Motor all inclusive"),
        new("Latin America", "Credit", "Credit", "Financial", [0.825, 0.700, 0.600, 0.500], "Credit"),
        new("Latin America", "Fidelity", "Fidelity", "Financial", [0.660, 0.560, 0.480, 0.400], "Fidelity"),
        new("Latin America", "Surety", "Surety", "Financial", [0.825, 0.700, 0.600, 0.500], "Surety"),
        new("Latin America", "Accident and health", "AccidentAndHealth", "Health", [0.330, 0.280, 0.240, 0.200], "Accident and health"),
        new("Latin America", "Health and medical exp", "HealthAndMedicalExp", "Health", [0.124, 0.105, 0.090, 0.075], "Health and medical exp"),
        new("Latin America", "Marine, aviation - all inclusive", "MarineAviationAllInclusive", "MAT", [0.990, 0.840, 0.720, 0.600], "Marine, aviation - all inclusive"),
        new("Latin America", "Marine, aviation - cargo", "MarineAviationCargo", "MAT", [0.330, 0.280, 0.240, 0.200], "Marine, aviation - cargo"),
        new("Latin America", "Marine protection and indemnity", "MarineProtectionAndIndemnity", "MAT", [0.495, 0.420, 0.360, 0.300], "Marine protection and indemnity"),
        new("Latin America", "Travel", "Travel", "Other", [0.413, 0.350, 0.300, 0.250], "Travel"),
        new("Latin America", "Warranty", "Warranty", "Other", [0.083, 0.070, 0.060, 0.050], "Warranty"),
        new("Latin America", "Other", "Other", "Other", [0.990, 0.840, 0.720, 0.600], "Other"),
    ];

    /// <summary>
    /// Uses the same six-argument layout and region order as PremiumLines, and here the final
    /// argument repeats each row's own display name. The US group is shorter: the health sub-lines
    /// collapse into a single U.S. health reserves row, and Excess workers' compensation and
    /// A&amp;H stop-loss reinsurance have no row of their own, which is why their premium rows
    /// point elsewhere. Factors differ between the two lists for the same line; for example, EMEA
    /// General liability is 0.330 here against 0.578 in PremiumLines, so the two arrays cannot be
    /// swapped.
    /// </summary>
    public static readonly SandPNonLifeLine[] ReserveLines =
    [
        new("EMEA", "General liability", "GeneralLiability", "Liability", [0.330, 0.280, 0.240, 0.200], "General liability"),
        new("EMEA", "Workers' compensation", "WorkersCompensation", "Liability", [0.330, 0.280, 0.240, 0.200], "Workers' compensation"),
        new("EMEA", "Fire and other damage to property", "FireAndOtherDamageToProperty", "Property", [0.330, 0.280, 0.240, 0.200], "Fire and other damage to property"),
        new("EMEA", "Motor vehicle liability", "MotorVehicleLiability", "Motor", [0.330, 0.280, 0.240, 0.200], "Motor vehicle liability"),
        new("EMEA", "Other motor", "OtherMotor", "Motor", [0.248, 0.210, 0.180, 0.150], "Other motor"),
        new("EMEA", "Credit and suretyship", "CreditAndSuretyship", "Financial", [0.660, 0.560, 0.480, 0.400], "Credit and suretyship"),
        new("EMEA", "Miscellaneous financial loss", "MiscellaneousFinancialLoss", "Financial", [0.660, 0.560, 0.480, 0.400], "Miscellaneous financial loss"),
        new("EMEA", "Health and medical expense insurance", "HealthAndMedicalExpenseInsurance", "Health", [0.165, 0.140, 0.120, 0.100], "Health and medical expense insurance"),
        new("EMEA", "Marine, aviation, and transport", "MarineAviationAndTransport", "MAT", [0.413, 0.350, 0.300, 0.250], "Marine, aviation, and transport"),
        new("EMEA", "Marine protection and indemnity", "MarineProtectionAndIndemnity", "MAT", [0.413, 0.350, 0.300, 0.250], "Marine protection and indemnity"),
        new("EMEA", "Assistance", "Assistance", "Other", [0.660, 0.560, 0.480, 0.400], "Assistance"),
        new("EMEA", "Income protection", "IncomeProtection", "Other", [0.413, 0.350, 0.300, 0.250], "Income protection"),
        new("EMEA", "Legal expense", "LegalExpense", "Other", [0.413, 0.350, 0.300, 0.250], "Legal expense"),
        new("EMEA", "Other", "Other", "Other", [0.660, 0.560, 0.480, 0.400], "Other"),
        new("US", "Medical malpractice - claims made", "MedicalMalpracticeClaimsMade", "Liability", [0.495, 0.420, 0.360, 0.300], "Medical malpractice - claims made"),
        new("US", "Medical malpractice - occurrence", "MedicalMalpracticeOccurrence", "Liability", [0.578, 0.490, 0.420, 0.350], "Medical malpractice - occurrence"),
        new("US", "Other liability - claims made", "OtherLiabilityClaimsMade", "Liability", [0.413, 0.350, 0.300, 0.250], "Other liability - claims made"),
        new("US", "Other liability - occurrence", "OtherLiabilityOccurrence", "Liability", [0.495, 0.420, 0.360, 0.300], "Other liability - occurrence"),
        new("US", "Product liability - claims made", "ProductLiabilityClaimsMade", "Liability", [0.413, 0.350, 0.300, 0.250], "Product liability - claims made"),
        new("US", "Product liability - occurrence", "ProductLiabilityOccurrence", "Liability", [0.495, 0.420, 0.360, 0.300], "Product liability - occurrence"),
        new("US", "Workers' compensation", "WorkersCompensation", "Liability", [0.248, 0.210, 0.180, 0.150], "Workers' compensation"),
        new("US", "Boiler and machinery", "BoilerAndMachinery", "Property", [0.495, 0.420, 0.360, 0.300], "Boiler and machinery"),
        new("US", "Commercial multiperil", "CommercialMultiperil", "Property", [0.413, 0.350, 0.300, 0.250], "Commercial multiperil"),
        new("US", "Homeowner/farmowner multiperil", "HomeownerFarmownerMultiperil", "Property", [0.330, 0.280, 0.240, 0.200], "Homeowner/farmowner multiperil"),
        new("US", "Special property (fire, allied lines, inland marine, earthquake, burglary and theft)", "SpecialProperty", "Property", [0.413, 0.350, 0.300, 0.250], "Special property (fire, allied lines, inland marine, earthquake, burglary and theft)"),
        new("US", "Auto physical damage", "AutoPhysicalDamage", "Motor", [0.248, 0.210, 0.180, 0.150], "Auto physical damage"),
        new("US", "Commercial auto liability", "CommercialAutoLiability", "Motor", [0.330, 0.280, 0.240, 0.200], "Commercial auto liability"),
        new("US", "Private passenger auto liability", "PrivatePassengerAutoLiability", "Motor", [0.248, 0.210, 0.180, 0.150], "Private passenger auto liability"),
        new("US", "Credit", "Credit", "Financial", [0.413, 0.350, 0.300, 0.250], "Credit"),
        new("US", "Fidelity/surety", "FidelitySurety", "Financial", [0.413, 0.350, 0.300, 0.250], "Fidelity/surety"),
        new("US", "Financial guaranty", "FinancialGuaranty", "Financial", [0.413, 0.350, 0.300, 0.250], "Financial guaranty"),
        new("US", "Accident and health", "AccidentAndHealth", "Health", [0.413, 0.350, 0.300, 0.250], "Accident and health"),
        new("US", "U.S. health reserves", "USHealthReserves", "Health", [0.083, 0.070, 0.060, 0.050], "U.S. health reserves"),
        new("US", "Aircraft", "Aircraft", "MAT", [0.495, 0.420, 0.360, 0.300], "Aircraft"),
        new("US", "Marine protection and indemnity", "MarineProtectionAndIndemnity", "MAT", [0.413, 0.350, 0.300, 0.250], "Marine protection and indemnity"),
        new("US", "Ocean marine", "OceanMarine", "MAT", [0.495, 0.420, 0.360, 0.300], "Ocean marine"),
        new("US", "Title", "Title", "Other", [0.330, 0.280, 0.240, 0.200], "Title"),
        new("US", "Warranty", "Warranty", "Other", [0.413, 0.350, 0.300, 0.250], "Warranty"),
        new("US", "Other", "Other", "Other", [0.660, 0.560, 0.480, 0.400], "Other"),
        new("Canada", "Liability", "Liability", "Liability", [0.578, 0.490, 0.420, 0.350], "Liability"),
        new("Canada", "Boiler and machinery", "BoilerAndMachinery", "Property", [0.330, 0.280, 0.240, 0.200], "Boiler and machinery"),
        new("Canada", "Commercial property", "CommercialProperty", "Property", [0.413, 0.350, 0.300, 0.250], "Commercial property"),
        new("Canada", "Hail", "Hail", "Property", [0.413, 0.350, 0.300, 0.250], "Hail"),
        new("Canada", "Personal property", "PersonalProperty", "Property", [0.330, 0.280, 0.240, 0.200], "Personal property"),
        new("Canada", "Auto - liability", "AutoLiability", "Motor", [0.248, 0.210, 0.180, 0.150], "Auto - liability"),
        new("Canada", "Auto - other", "AutoOther", "Motor", [0.248, 0.210, 0.180, 0.150], "Auto - other"),
        new("Canada", "Auto - personal accident", "AutoPersonalAccident", "Motor", [0.248, 0.210, 0.180, 0.150], "Auto - personal accident"),
        new("Canada", "Credit", "Credit", "Financial", [0.330, 0.280, 0.240, 0.200], "Credit"),
        new("Canada", "Credit protection", "CreditProtection", "Financial", [0.330, 0.280, 0.240, 0.200], "Credit protection"),
        new("Canada", "Fidelity", "Fidelity", "Financial", [0.413, 0.350, 0.300, 0.250], "Fidelity"),
        new("Canada", "Surety", "Surety", "Financial", [0.413, 0.350, 0.300, 0.250], "Surety"),
        new("Canada", "Accident and sickness (excluding supplementary health, disability income)", "AccidentAndSickness", "Health", [0.413, 0.350, 0.300, 0.250], "Accident and sickness (excluding supplementary health, disability income)"),
        new("Canada", "Supplementary health", "SupplementaryHealth", "Health", [0.083, 0.070, 0.060, 0.050], "Supplementary health"),
        new("Canada", "Aircraft", "Aircraft", "MAT", [0.495, 0.420, 0.360, 0.300], "Aircraft"),
        new("Canada", "Marine", "Marine", "MAT", [0.495, 0.420, 0.360, 0.300], "Marine"),
        new("Canada", "Marine protection and indemnity", "MarineProtectionAndIndemnity", "MAT", [0.413, 0.350, 0.300, 0.250], "Marine protection and indemnity"),
        new("Canada", "Legal expense", "LegalExpense", "Other", [0.578, 0.490, 0.420, 0.350], "Legal expense"),
        new("Canada", "Other approved products", "OtherApprovedProducts", "Other", [0.413, 0.350, 0.300, 0.250], "Other approved products"),
        new("Canada", "Title", "Title", "Other", [0.330, 0.280, 0.240, 0.200], "Title"),
        new("Canada", "Warranty", "Warranty", "Other", [0.413, 0.350, 0.300, 0.250], "Warranty"),
        new("Canada", "Other", "Other", "Other", [0.660, 0.560, 0.480, 0.400], "Other"),
        new("Asia-Pacific", "Employers' liability", "EmployersLiability", "Liability", [0.330, 0.280, 0.240, 0.200], "Employers' liability"),
        new("Asia-Pacific", "General liability", "GeneralLiability", "Liability", [0.330, 0.280, 0.240, 0.200], "General liability"),
        new("Asia-Pacific", "Professional indemnity", "ProfessionalIndemnity", "Liability", [0.330, 0.280, 0.240, 0.200], "Professional indemnity"),
        new("Asia-Pacific", "Public and product liability", "PublicAndProductLiability", "Liability", [0.413, 0.350, 0.300, 0.250], "Public and product liability"),
        new("Asia-Pacific", "Commercial property", "CommercialProperty", "Property", [0.330, 0.280, 0.240, 0.200], "Commercial property"),
        new("Asia-Pacific", "Domestic property", "DomesticProperty", "Property", [0.330, 0.280, 0.240, 0.200], "Domestic property"),
        new("Asia-Pacific", "Engineering", "Engineering", "Property", [0.495, 0.420, 0.360, 0.300], "Engineering"),
        new("Asia-Pacific", "Commercial motor - Australia and New Zealand", "CommercialMotorAustraliaAndNewZealand", "Motor", [0.165, 0.140, 0.120, 0.100], "Commercial motor - Australia and New Zealand"),
        new("Asia-Pacific", "Domestic motor - Australia and New Zealand", "DomesticMotorAustraliaAndNewZealand", "Motor", [0.165, 0.140, 0.120, 0.100], "Domestic motor - Australia and New Zealand"),
        new("Asia-Pacific", "Motor - all inclusive", "MotorAllInclusive", "Motor", [0.248, 0.210, 0.180, 0.150], "Motor - all inclusive"),
        new("Asia-Pacific", "Motor - Japan and Taiwan", "MotorJapanAndTaiwan", "Motor", [0.165, 0.140, 0.120, 0.100], "Motor - Japan and Taiwan"),
        new("Asia-Pacific", "Third-party liability motor", "ThirdPartyLiabilityMotor", "Motor", [0.330, 0.280, 0.240, 0.200], "Third-party liability motor"),
        new("Asia-Pacific", "Consumer credit", "ConsumerCredit", "Financial", [0.248, 0.210, 0.180, 0.150], "Consumer credit"),
        new("Asia-Pacific", "Credit", "Credit", "Financial", [0.495, 0.420, 0.360, 0.300], "Credit"),
        new("Asia-Pacific", "Accident and health", "AccidentAndHealth", "Health", [0.165, 0.140, 0.120, 0.100], "Accident and health"),
        new("Asia-Pacific", "Health", "Health", "Health", [0.124, 0.105, 0.090, 0.075], "Health"),
        new("Asia-Pacific", "Marine, aviation - cargo", "MarineAviationCargo", "MAT", [0.330, 0.280, 0.240, 0.200], "Marine, aviation - cargo"),
        new("Asia-Pacific", "Marine, aviation - hull", "MarineAviationHull", "MAT", [0.495, 0.420, 0.360, 0.300], "Marine, aviation - hull"),
        new("Asia-Pacific", "Marine protection and indemnity", "MarineProtectionAndIndemnity", "MAT", [0.413, 0.350, 0.300, 0.250], "Marine protection and indemnity"),
        new("Asia-Pacific", "Travel", "Travel", "Other", [0.248, 0.210, 0.180, 0.150], "Travel"),
        new("Asia-Pacific", "Other", "Other", "Other", [0.660, 0.560, 0.480, 0.400], "Other"),
        new("Latin America", "Employers' liability", "EmployersLiability", "Liability", [0.330, 0.280, 0.240, 0.200], "Employers' liability"),
        new("Latin America", "General liability", "GeneralLiability", "Liability", [0.330, 0.280, 0.240, 0.200], "General liability"),
        new("Latin America", "Professional indemnity", "ProfessionalIndemnity", "Liability", [0.495, 0.420, 0.360, 0.300], "Professional indemnity"),
        new("Latin America", "Commercial property", "CommercialProperty", "Property", [0.413, 0.350, 0.300, 0.250], "Commercial property"),
        new("Latin America", "Domestic property", "DomesticProperty", "Property", [0.330, 0.280, 0.240, 0.200], "Domestic property"),
        new("Latin America", "Mexico farm and ranch", "MexicoFarmAndRanch", "Property", [0.660, 0.560, 0.480, 0.400], "Mexico farm and ranch"),
        new("Latin America", "Property all inclusive", "PropertyAllInclusive", "Property", [0.413, 0.350, 0.300, 0.250], "Property all inclusive"),
        new("Latin America", "Motor all inclusive", "MotorAllInclusive", "Motor", [0.248, 0.210, 0.180, 0.150], "Motor all inclusive"),
        new("Latin America", "Credit", "Credit", "Financial", [0.495, 0.420, 0.360, 0.300], "Credit"),
        new("Latin America", "Fidelity", "Fidelity", "Financial", [0.495, 0.420, 0.360, 0.300], "Fidelity"),
        new("Latin America", "Surety", "Surety", "Financial", [0.495, 0.420, 0.360, 0.300], "Surety"),
        new("Latin America", "Accident and health", "AccidentAndHealth", "Health", [0.330, 0.280, 0.240, 0.200], "Accident and health"),
        new("Latin America", "Health and medical exp", "HealthAndMedicalExp", "Health", [0.124, 0.105, 0.090, 0.075], "Health and medical exp"),
        new("Latin America", "Marine, aviation - all inclusive", "MarineAviationAllInclusive", "MAT", [0.413, 0.350, 0.300, 0.250], "Marine, aviation - all inclusive"),
        new("Latin America", "Marine, aviation - cargo", "MarineAviationCargo", "MAT", [0.413, 0.350, 0.300, 0.250], "Marine, aviation - cargo"),
        new("Latin America", "Marine protection and indemnity", "MarineProtectionAndIndemnity", "MAT", [0.413, 0.350, 0.300, 0.250], "Marine protection and indemnity"),
        new("Latin America", "Travel", "Travel", "Other", [0.330, 0.280, 0.240, 0.200], "Travel"),
        new("Latin America", "Warranty", "Warranty", "Other", [0.413, 0.350, 0.300, 0.250], "Warranty"),
        new("Latin America", "Other", "Other", "Other", [0.660, 0.560, 0.480, 0.400], "Other"),
    ];

    /// <summary>
    /// Unlike most factors in this class, these values exceed 1, so multiplying a base by the
    /// factor at index 0 gives 4.25 times that base. The reserve vector declared next stays below
    /// 0.5. Both vectors keep four entries on the common column positions.
    /// </summary>
    public static readonly double[] MortgageInsurancePremium = [4.25, 3.10, 2.17, 1.25];
    /// <summary>
    /// Holds the same numbers as several line vectors, such as US Commercial multiperil in
    /// ReserveLines (0.413, 0.350, 0.300, 0.250). Each collection-expression literal creates its
    /// own array, so editing this one leaves those line vectors unchanged.
    /// </summary>
    public static readonly double[] MortgageInsuranceReserve = [0.413, 0.350, 0.300, 0.250];

    /// <summary>
    /// A 3x4 table of small absolute values whose rows fall sharply; at column 0 the value drops
    /// from 0.00251 in row 0 to 0.00057 in row 2. It has the same three-row shape as the
    /// less-developed, critical illness, Longevity and OtherLife tables, so one row index serves
    /// all of them.
    /// </summary>
    public static readonly double[][] MortalityHighlyDeveloped =
    [
        new[] { 0.00251, 0.00222, 0.00194, 0.00174 },
        new[] { 0.00154, 0.00136, 0.00119, 0.00107 },
        new[] { 0.00057, 0.00050, 0.00044, 0.00039 },
    ];

    /// <summary>
    /// Each entry is about 1.25 times the entry at the same position in MortalityHighlyDeveloped:
    /// 0.00313 against 0.00251 at [0][0], 0.00193 against 0.00154 at [1][0], and 0.00049 against
    /// 0.00039 at [2][3].
    /// </summary>
    public static readonly double[][] MortalityLessDeveloped =
    [
        new[] { 0.00313, 0.00277, 0.00242, 0.00217 },
        new[] { 0.00193, 0.00171, 0.00149, 0.00133 },
        new[] { 0.00071, 0.00063, 0.00055, 0.00049 },
    ];

    /// <summary>
    /// Has the same 3x4 layout as the mortality tables, with values roughly twice as large at each
    /// position: 0.0054 against 0.00251 at [0][0], and 0.0012 against 0.00057 at [2][0]. It is
    /// written to four decimal places, while the mortality tables use five.
    /// </summary>
    public static readonly double[][] CriticalIllnessHighlyDeveloped =
    [
        new[] { 0.0054, 0.0047, 0.0042, 0.0037 },
        new[] { 0.0033, 0.0029, 0.0026, 0.0023 },
        new[] { 0.0012, 0.0011, 0.0009, 0.0008 },
    ];

    /// <summary>
    /// Relates to CriticalIllnessHighlyDeveloped by the same factor of about 1.25 that links the
    /// two mortality tables: 0.0067 against 0.0054 at [0][0], and 0.0015 against 0.0012 at [2][0].
    /// </summary>
    public static readonly double[][] CriticalIllnessLessDeveloped =
    [
        new[] { 0.0067, 0.0059, 0.0052, 0.0046 },
        new[] { 0.0041, 0.0037, 0.0032, 0.0029 },
        new[] { 0.0015, 0.0013, 0.0012, 0.0011 },
    ];

    /// <summary>
    /// Has eight rows of four columns, the same row count as the inner rating rows of Bonds and the
    /// rows of Reinsurance. Row 0 is the only row that starts above 0.5 (0.720). Rows 5 and 6 hold
    /// identical values and row 7 repeats row 1, so a test that reads only those rows cannot tell
    /// the indexes apart.
    /// </summary>
    public static readonly double[][] DisabilityFirst =
    [
        new[] { 0.720, 0.640, 0.560, 0.500 },
        new[] { 0.504, 0.448, 0.392, 0.350 },
        new[] { 0.302, 0.269, 0.235, 0.210 },
        new[] { 0.101, 0.090, 0.078, 0.070 },
        new[] { 0.403, 0.358, 0.314, 0.280 },
        new[] { 0.259, 0.230, 0.202, 0.180 },
        new[] { 0.259, 0.230, 0.202, 0.180 },
        new[] { 0.504, 0.448, 0.392, 0.350 },
    ];

    /// <summary>
    /// Has the same 8x4 shape as DisabilityFirst and is smaller at every position; for example,
    /// [0][0] is 0.302 here against 0.720 there. Its row 0 equals row 2 of DisabilityFirst. Rows 2
    /// to 6 are all identical (0.072, 0.064, 0.056, 0.050), and row 7 repeats row 1, so only rows
    /// 0, 1 and 2 differ from one another.
    /// </summary>
    public static readonly double[][] DisabilityExcess =
    [
        new[] { 0.302, 0.269, 0.235, 0.210 },
        new[] { 0.144, 0.128, 0.112, 0.100 },
        new[] { 0.072, 0.064, 0.056, 0.050 },
        new[] { 0.072, 0.064, 0.056, 0.050 },
        new[] { 0.072, 0.064, 0.056, 0.050 },
        new[] { 0.072, 0.064, 0.056, 0.050 },
        new[] { 0.072, 0.064, 0.056, 0.050 },
        new[] { 0.144, 0.128, 0.112, 0.100 },
    ];

    /// <summary>
    /// A single four-entry vector with no row dimension, unlike the two disability tables above it;
    /// index 0 gives 0.137 and index 3 gives 0.096.
    /// </summary>
    public static readonly double[] DisabilityClaimReserves = [0.137, 0.122, 0.107, 0.096];

    /// <summary>
    /// The first of three parallel four-entry vectors for US long-term care, all on the same column
    /// positions. Index 0 gives 0.460 and the values fall to 0.320 at index 3.
    /// </summary>
    public static readonly double[] LtcUsPremiums = [0.460, 0.410, 0.360, 0.320];
    /// <summary>
    /// The first two values exceed 1 (1.180 and 1.050), so a factor read from here can produce an
    /// amount larger than its base. At index 0 it is about 2.57 times LtcUsPremiums (1.180 /
    /// 0.460).
    /// </summary>
    public static readonly double[] LtcUsClaims = [1.180, 1.050, 0.910, 0.820];
    /// <summary>
    /// Much smaller than LtcUsClaims at the same index: 0.140 against 1.180 at index 0, and 0.100
    /// against 0.820 at index 3.
    /// </summary>
    public static readonly double[] LtcUsClaimReserves = [0.140, 0.130, 0.110, 0.100];

    /// <summary>
    /// Table 26/27 non-U.S. LTC liability shock; LTC non-US reinsurance is 50% of this vector.
    /// </summary>
    public static readonly double[] LtcNonUsLiabilities = [0.250, 0.220, 0.190, 0.170];

    /// <summary>
    /// Row 2 is all zeros, so any product taken from that row is 0 for every column. Row 0 is about
    /// 3.3 times row 1 at column 0 (0.079 against 0.024). The table has three rows, matching the
    /// three entries of LongevityReserveReduction and the row count of the mortality and OtherLife
    /// tables.
    /// </summary>
    public static readonly double[][] Longevity =
    [
        new[] { 0.079, 0.070, 0.061, 0.055 },
        new[] { 0.024, 0.021, 0.018, 0.017 },
        new[] { 0.000, 0.000, 0.000, 0.000 },
    ];

    /// <summary>
    /// Three ascending fractions that rise by 0.10 per step, one for each row of Longevity. With
    /// three entries rather than four, a column index of 3 taken from the four-entry vectors would
    /// throw IndexOutOfRangeException here.
    /// </summary>
    public static readonly double[] LongevityReserveReduction = [0.25, 0.35, 0.45];

    /// <summary>
    /// A 3x4 table whose values fall down each column and along each row; for example,
    /// OtherLife[0][0] is 0.023 and OtherLife[2][3] is 0.004.
    /// </summary>
    public static readonly double[][] OtherLife =
    [
        new[] { 0.023, 0.020, 0.017, 0.014 },
        new[] { 0.012, 0.010, 0.009, 0.007 },
        new[] { 0.007, 0.006, 0.005, 0.004 },
    ];

    /// <summary>
    /// A single four-entry vector with values far smaller than most in this class (0.00084 at index
    /// 0). It is not split into rows like the mortality tables, so only a column index applies.
    /// </summary>
    public static readonly double[] Pandemic = [0.00084, 0.00074, 0.00065, 0.00058];

    /// <summary>
    /// Table 27 Other Health and Disability - Germany shock vector:
    /// reinstatement premium, disability claim reserves, disability premiums, LTC claims and LTC premiums. The
    /// supplied workbook uses one shared z vector for each company's Table 27.2 stress calculation.
    /// </summary>
    public static readonly double[] LongTermHealth = [0.041, 0.035, 0.030, 0.025];
    /// <summary>
    /// Four falling fractions, from 0.65 to 0.35 in steps of 0.10 across the common column
    /// positions.
    /// </summary>
    public static readonly double[] ValueInForce = [0.65, 0.55, 0.45, 0.35];

    /// <summary>
    /// A 7x7 matrix, symmetric with 1.00 on the diagonal, so any edit must change [i][j] and [j][i]
    /// together. The largest off-diagonal value is 0.75 between indices 1 and 2. Index 3 holds 0.25
    /// against indices 0 to 2 and 4 to 5, and index 6 holds 0.50 against every other index. The
    /// line lists use exactly seven distinct category strings, first appearing in the order
    /// Liability, Property, Motor, Financial, Health, MAT, Other.
    /// </summary>
    public static readonly double[][] NonLifeCorrelation =
    [
        new[] { 1.00, 0.50, 0.50, 0.25, 0.50, 0.50, 0.50 },
        new[] { 0.50, 1.00, 0.75, 0.25, 0.50, 0.50, 0.50 },
        new[] { 0.50, 0.75, 1.00, 0.25, 0.50, 0.50, 0.50 },
        new[] { 0.25, 0.25, 0.25, 1.00, 0.25, 0.25, 0.50 },
        new[] { 0.50, 0.50, 0.50, 0.25, 1.00, 0.50, 0.50 },
        new[] { 0.50, 0.50, 0.50, 0.25, 0.50, 1.00, 0.50 },
        new[] { 0.50, 0.50, 0.50, 0.50, 0.50, 0.50, 1.00 },
    ];

    /// <summary>
    /// A 5x5 matrix, symmetric with a unit diagonal. It holds the only negative value among the
    /// matrices in this class, -0.25 between indices 0 and 2, and a 0.00 between indices 2 and 4.
    /// Index 1 correlates at 0.50 with both index 0 and index 4. Edits must keep [i][j] equal to
    /// [j][i].
    /// </summary>
    public static readonly double[][] LifeCorrelation =
    [
        new[] { 1.00, 0.50, -0.25, 0.25, 0.25 },
        new[] { 0.50, 1.00, 0.25, 0.25, 0.50 },
        new[] { -0.25, 0.25, 1.00, 0.25, 0.00 },
        new[] { 0.25, 0.25, 0.25, 1.00, 0.25 },
        new[] { 0.25, 0.50, 0.00, 0.25, 1.00 },
    ];

    /// <summary>
    /// A 3x3 symmetric matrix: indices 0 and 1 correlate at 0.75 with each other, and index 2
    /// correlates at 0.50 with both.
    /// </summary>
    public static readonly double[][] MarketCorrelation =
    [
        new[] { 1.00, 0.75, 0.50 },
        new[] { 0.75, 1.00, 0.50 },
        new[] { 0.50, 0.50, 1.00 },
    ];

    /// <summary>
    /// A 6x6 matrix that is symmetric with a unit diagonal. Indices 0 and 1 correlate at 0.75 with
    /// each other and with index 5. Index 2 correlates at 0.25 with indices 0 and 1 and at 0.00
    /// with indices 3, 4 and 5.
    /// </summary>
    public static readonly double[][] CategoryCorrelation =
    [
        new[] { 1.00, 0.75, 0.25, 0.25, 0.25, 0.75 },
        new[] { 0.75, 1.00, 0.25, 0.25, 0.25, 0.75 },
        new[] { 0.25, 0.25, 1.00, 0.00, 0.00, 0.00 },
        new[] { 0.25, 0.25, 0.00, 1.00, 0.00, 0.25 },
        new[] { 0.25, 0.25, 0.00, 0.00, 1.00, double.NaN },
        new[] { 0.75, 0.75, 0.00, 0.25, double.NaN, 1.00 },
    ];

    /// <summary>
    /// Four falling fractions that end at exactly 0.00, so a product taken at index 3 is zero. Each
    /// step down is 0.10.
    /// </summary>
    public static readonly double[] DiversificationHaircut = [0.30, 0.20, 0.10, 0.00];

    /// <summary>
    /// Six rows of ten rating strings. Every row ends in CCC and never moves to a better rating
    /// from left to right, and row 5 is CCC throughout. Only A, BBB, BB, B and CCC appear, so no
    /// cell names the AAA, AA or Non-Rated rows listed in the class summary. Matching depends on
    /// exact spelling and case; for example, [1][5] is "BB", a different string from "BBB" at
    /// [1][4].
    /// </summary>
    public static readonly string[][] RatingInputBySector =
    [
        new[] { "A", "A", "A", "A", "BBB", "BBB", "BB", "B", "B", "CCC" },
        new[] { "BBB", "BBB", "BBB", "BBB", "BBB", "BB", "BB", "B", "B", "CCC" },
        new[] { "BB", "BB", "BB", "BB", "BB", "BB", "BB", "B", "B", "CCC" },
        new[] { "BBB", "BBB", "BBB", "BBB", "BBB", "BBB", "BB", "B", "B", "CCC" },
        new[] { "BB", "BB", "BB", "BB", "BB", "BB", "B", "CCC", "CCC", "CCC" },
        new[] { "CCC", "CCC", "CCC", "CCC", "CCC", "CCC", "CCC", "CCC", "CCC", "CCC" },
    ];
}
