/*
 * Supplies fixed Bermuda non-life premium and reserve calibration as input lists: twenty-four
 * line-of-business factor rows and the correlations between their groups. Each factor row carries
 * a group code PC01 to PC24, and Correlations builds the same codes from its loop index, so the
 * two lists join on CorrelationGroup against Group1 and Group2. Each call builds new lists, so a
 * caller may change them without affecting later calls.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Bermuda;

/// <summary>Bermuda BSCR non-life premium/reserve parameters: embedded 2024 group calibration factors and
/// correlation matrix.</summary>
public static class BermudaNonLifeCalibration2024
{
    public const string Source="https://cdn.bma.bm/documents/2024-03-28-13-20-55-"
        + "Insurance-Prudential-Standards-Group-Solvency-Requirement-Amendment-Rules-2024.pdf";

    /// <summary>
    /// Rows run PC01 to PC24 in order; only the catastrophe row has a zero premium factor and the
    /// property-catastrophe flag set.
    /// </summary>
    public static List<BermudaNonLifeFactorInput> Factors()=>
    [
        F("PropertyCatastrophe",0,0.115,0.058,0.462,"PC01",true),
        F("Property",0.497,0.124,0.062,0.438,"PC02",false),
        F("PropertyNonProportional",0.516,0.129,0.065,0.497,"PC03",false),
        F("PersonalAccident",0.341,0.085,0.043,0.297,"PC04",false),
        F("PersonalAccidentNonProportional",0.412,0.124,0.062,0.349,"PC05",false),
        F("Aviation",0.482,0.145,0.072,0.46,"PC06",false),
        F("AviationNonProportional",0.482,0.145,0.072,0.483,"PC07",false),
        F("CreditSurety",0.398,0.119,0.06,0.384,"PC08",false),
        F("CreditSuretyNonProportional",0.454,0.136,0.068,0.435,"PC09",false),
        F("EnergyOffshoreMarine",0.421,0.126,0.063,0.395,"PC10",false),
        F("EnergyOffshoreMarineNonProportional",0.47,0.141,0.071,0.439,"PC11",false),
        F("USCasualty",0.503,0.251,0.126,0.43,"PC12",false),
        F("USCasualtyNonProportional",0.556,0.278,0.139,0.488,"PC13",false),
        F("USProfessional",0.512,0.256,0.128,0.463,"PC14",false),
        F("USProfessionalNonProportional",0.538,0.269,0.135,0.515,"PC15",false),
        F("USSpecialty",0.514,0.257,0.129,0.465,"PC16",false),
        F("USSpecialtyNonProportional",0.527,0.263,0.132,0.483,"PC17",false),
        F("InternationalMotor",0.422,0.127,0.063,0.371,"PC18",false),
        F("InternationalMotorNonProportional",0.482,0.241,0.121,0.435,"PC19",false),
        F("InternationalCasualty",0.5,0.25,0.125,0.437,"PC20",false),
        F("InternationalCasualtyNonProportional",0.536,0.268,0.134,0.494,"PC21",false),
        F("RetroProperty",0.508,0.127,0.064,0.478,"PC22",false),
        F("StructuredFinite",0.272,0.068,0.034,0.241,"PC23",false),
        F("Health",0.15,0.038,0.019,0.125,"PC24",false)
    ];

    public static List<BermudaNonLifeCorrelationInput> Correlations()
    {
        // Pairs hold the smaller index first to match the loops below, where j never falls below
        // i; a pair written as (3,2) would never be found.
        HashSet<(int,int)> paired=
        [
            (2,3),(4,5),(6,7),(8,9),(10,11),(16,17),(18,19)
        ];
        // Any two different groups in this set correlate at 0.5, e.g. PC12 with PC20, while PC12
        // with PC16 gets the default 0.25.
        HashSet<int> linked=[12,13,14,15,20,21];
        // Only the diagonal and upper triangle are emitted, with premium and reserve given the
        // same value: 24 × 25 / 2 = 300 rows.
        List<BermudaNonLifeCorrelationInput> rows=new(300);
        for(int i=1;i<=24;i++)
        {
            for(int j=i;j<=24;j++)
            {
                double value=i==j?1.0
                    :paired.Contains((i,j))?0.5
                    :linked.Contains(i)&&linked.Contains(j)?0.5
                    :0.25;
                rows.Add(new BermudaNonLifeCorrelationInput
                {
                    Group1=$"PC{i:00}",Group2=$"PC{j:00}",
                    PremiumCorrelation=value,ReserveCorrelation=value
                });
            }
        }
        return rows;
    }

    static BermudaNonLifeFactorInput F(string lob,double prem,double sigma1,double sigma2,double res,
        string group,bool pc)=>new()
    {
        LineOfBusiness=lob,PremiumFactor=prem,FutureExistingFactor=sigma1,FutureFutureFactor=sigma2,
        ReserveFactor=res,CorrelationGroup=group,PropertyCatastrophe=pc,
        Source=$"{Source} | Tables 6C/7B; 2024 group calibration"
    };
}
