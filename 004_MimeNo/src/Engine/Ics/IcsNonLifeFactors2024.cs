/*
 * Holds a fixed table of non-life segments and two lookups over it. Each row ties a segment ID to
 * a geography section, a descriptive line name, a category label, two numeric factors and a
 * table/page reference. Resolve finds one row by ID and checks that its section matches the
 * calibration section of a given geography row, throwing ArgumentException if either check fails.
 * CategoryCorrelation maps a category label to a fixed number and rejects Credit, Mortgage and any
 * unknown label. Nothing is changed after the table is built, so the methods can be called in any
 * order and from any thread.
 */
namespace MimeNo.Engine.Ics;

/// <summary>
/// A static class, so there are no instances. The table and both lookups are reached through the
/// type name, and the table is built once when the type is first used.
/// </summary>
public static class IcsNonLifeFactors2024
{
    /// <summary>
    /// Each entry is positional, in this order: segment ID, section, line name, category, two
    /// factors and a reference string. Resolve reads the first two by name, and CategoryCorrelation
    /// switches on the same category labels. Segment IDs must stay unique even when case is
    /// ignored. Resolve uses SingleOrDefault with a case-insensitive match, so a second "usa-06"
    /// would make every lookup of that ID throw InvalidOperationException. The section text must
    /// match the CalibrationSection strings of the geography rows, apart from case. Otherwise
    /// Resolve rejects every row in that section. The ID prefix is never checked; only the section
    /// string counts.
    /// </summary>
    public static IReadOnlyList<IcsNonLifeFactorRow> Rows { get; } =
    [
        new("EEA-01","EEA and Switzerland","Medical expense insurance","Other",0.15,0.10,"Table 14 / p. 56"),
        new("EEA-02","EEA and Switzerland","Income protection","Other",0.25,0.35,"Table 14 / p. 57"),
        new("EEA-03","EEA and Switzerland","Workers' Compensation","Liability-like",0.25,0.27,"Table 14 / p. 57"),
        new("EEA-04","EEA and Switzerland","Motor vehicle liability - Motor third party liability","Motor-like",0.20,0.15,"Table 14 / p. 57"),
        new("EEA-05","EEA and Switzerland","Motor, other classes","Motor-like",0.20,0.15,"Table 14 / p. 57"),
        new("EEA-06","EEA and Switzerland","Marine, aviation and transport","Property-like",0.35,0.25,"Table 14 / p. 57"),
        new("EEA-07","EEA and Switzerland","Fire and other damage","Property-like",0.175,0.175,"Table 14 / p. 57"),
        new("EEA-08","EEA and Switzerland","General liability - third party liability","Liability-like",0.35,0.27,"Table 14 / p. 57"),
        new("EEA-09","EEA and Switzerland","Credit and suretyship","Credit",0.35,0.50,"Table 14 / p. 57"),
        new("EEA-10","EEA and Switzerland","Legal expenses","Other",0.15,0.40,"Table 14 / p. 57"),
        new("EEA-11","EEA and Switzerland","Assistance","Other",0.15,0.50,"Table 14 / p. 57"),
        new("EEA-12","EEA and Switzerland","Miscellaneous financial loss","Other",0.30,0.35,"Table 14 / p. 57"),
        new("EEA-13","EEA and Switzerland","Non-proportional health reinsurance","Other",0.50,0.45,"Table 14 / p. 57"),
        new("EEA-14","EEA and Switzerland","Non-proportional Casualty reinsurance","Liability-like",0.55,0.45,"Table 14 / p. 57"),
        new("EEA-15","EEA and Switzerland","Non-proportional marine, aviation and transport reinsurance","Property-like",0.55,0.40,"Table 14 / p. 57"),
        new("EEA-16","EEA and Switzerland","Non-Proportional property reinsurance","Property-like",0.45,0.40,"Table 14 / p. 57"),
        new("CAN-01","Canada","Property - personal","Property-like",0.35,0.25,"Table 14 / p. 57"),
        new("CAN-02","Canada","Home Warranty","Property-like",0.30,0.25,"Table 14 / p. 57"),
        new("CAN-03","Canada","Product Warranty","Property-like",0.30,0.25,"Table 14 / p. 57"),
        new("CAN-04","Canada","Property - commercial","Property-like",0.30,0.30,"Table 14 / p. 57"),
        new("CAN-05","Canada","Aircraft","Property-like",0.45,0.35,"Table 14 / p. 57"),
        new("CAN-06","Canada","Automobile - liability/personal accident","Motor-like",0.35,0.20,"Table 14 / p. 57"),
        new("CAN-07","Canada","Automobile - other","Motor-like",0.35,0.20,"Table 14 / p. 57"),
        new("CAN-08","Canada","Boiler and Machinery","Property-like",0.30,0.25,"Table 14 / p. 57"),
        new("CAN-09","Canada","Equipment Warranty","Property-like",0.30,0.25,"Table 14 / p. 58"),
        new("CAN-10","Canada","Credit Insurance","Credit",0.45,0.30,"Table 14 / p. 58"),
        new("CAN-11","Canada","Credit Protection","Credit",0.45,0.30,"Table 14 / p. 58"),
        new("CAN-12","Canada","Fidelity","Other",0.45,0.30,"Table 14 / p. 58"),
        new("CAN-13","Canada","Hail","Property-like",0.35,0.30,"Table 14 / p. 58"),
        new("CAN-14","Canada","Legal Expenses","Other",0.45,0.40,"Table 14 / p. 58"),
        new("CAN-15","Canada","Liability","Liability-like",0.50,0.38,"Table 14 / p. 58"),
        new("CAN-16","Canada","Mortgage","Mortgage",0.45,0.30,"Table 14 / p. 58"),
        new("CAN-17","Canada","Surety","Credit",0.45,0.30,"Table 14 / p. 58"),
        new("CAN-18","Canada","Title","Liability-like",0.35,0.30,"Table 14 / p. 58"),
        new("CAN-19","Canada","Marine","Property-like",0.45,0.35,"Table 14 / p. 58"),
        new("CAN-20","Canada","Accident and Sickness","Other",0.45,0.30,"Table 14 / p. 58"),
        new("CAN-21","Canada","Other Approved Products","Other",0.45,0.35,"Table 14 / p. 58"),
        new("USA-01","US","Auto physical damage","Motor-like",0.125,0.10,"Table 14 / p. 58"),
        new("USA-02","US","Homeowners/ Farm owners","Property-like",0.30,0.15,"Table 14 / p. 58"),
        new("USA-03","US","Special property","Property-like",0.25,0.175,"Table 14 / p. 58"),
        new("USA-04","US","Private passenger auto liability/ medical","Motor-like",0.15,0.15,"Table 14 / p. 58"),
        new("USA-05","US","Commercial auto/ truck liability/ medical","Motor-like",0.15,0.15,"Table 14 / p. 58"),
        new("USA-06","US","Workers' compensation","Liability-like",0.15,0.16,"Table 14 / p. 58"),
        new("USA-07","US","Commercial multi-peril","Liability-like",0.30,0.26,"Table 14 / p. 58"),
        new("USA-08","US","Medical professional liability -- Occurrence","Liability-like",0.40,0.45,"Table 14 / p. 58"),
        new("USA-09","US","Medical professional liability – Claims-Made","Liability-like",0.30,0.35,"Table 14 / p. 58"),
        new("USA-10","US","Other Liability – Occurrence","Liability-like",0.175,0.28,"Table 14 / p. 58"),
        new("USA-11","US","Other Liability – Claims-Made","Liability-like",0.15,0.20,"Table 14 / p. 59"),
        new("USA-12","US","Products liability","Liability-like",0.45,0.47,"Table 14 / p. 59"),
        new("USA-13","US","Reinsurance – non-proportional assumed property","Property-like",0.35,0.25,"Table 14 / p. 59"),
        new("USA-14","US","Reinsurance – non-proportional assumed liability","Liability-like",0.45,0.39,"Table 14 / p. 59"),
        new("USA-15","US","Special liability","Liability-like",0.30,0.25,"Table 14 / p. 59"),
        new("USA-16","US","Mortgage insurance","Mortgage",0.45,0.30,"Table 14 / p. 59"),
        new("USA-17","US","Fidelity/surety","Credit",0.35,0.40,"Table 14 / p. 59"),
        new("USA-18","US","Financial Guaranty","Credit",0.45,0.25,"Table 14 / p. 59"),
        new("USA-19","US","Other","Other",0.25,0.35,"Table 14 / p. 59"),
        new("USA-20","US","Reinsurance – non-proportional assumed financial lines","Other",0.45,0.20,"Table 14 / p. 59"),
        new("CHN-01","China","Motor","Motor-like",0.10,0.20,"Table 14 / p. 59"),
        new("CHN-02","China","Property, including commercial, personal and engineering","Property-like",0.30,0.45,"Table 14 / p. 59"),
        new("CHN-03","China","Marine and Special","Property-like",0.25,0.45,"Table 14 / p. 59"),
        new("CHN-04","China","Liability","Liability-like",0.10,0.36,"Table 14 / p. 59"),
        new("CHN-05","China","Agriculture","Property-like",0.25,0.35,"Table 14 / p. 59"),
        new("CHN-06","China","Credit","Credit",0.45,0.35,"Table 14 / p. 59"),
        new("CHN-07","China","Short-term Accident","Other",0.10,0.10,"Table 14 / p. 59"),
        new("CHN-08","China","Short-term Health","Other",0.10,0.10,"Table 14 / p. 59"),
        new("CHN-09","China","Short-term Life","Other",0.10,0.20,"Table 14 / p. 59"),
        new("CHN-10","China","Others","Other",0.35,0.20,"Table 14 / p. 59"),
        new("JPN-01","Japan","Fire","Property-like",0.20,0.35,"Table 14 / p. 59"),
        new("JPN-02","Japan","Hull","Property-like",0.40,0.35,"Table 14 / p. 59"),
        new("JPN-03","Japan","Cargo","Property-like",0.35,0.40,"Table 14 / p. 59"),
        new("JPN-04","Japan","Transit","Property-like",0.40,0.35,"Table 14 / p. 60"),
        new("JPN-05","Japan","Personal Accident","Other",0.10,0.15,"Table 14 / p. 60"),
        new("JPN-06","Japan","Automobile","Motor-like",0.075,0.10,"Table 14 / p. 60"),
        new("JPN-07","Japan","Aviation","Property-like",0.50,0.45,"Table 14 / p. 60"),
        new("JPN-08","Japan","Guarantee Ins.","Credit",0.35,0.40,"Table 14 / p. 60"),
        new("JPN-09","Japan","Machinery","Property-like",0.35,0.40,"Table 14 / p. 60"),
        new("JPN-10","Japan","General Liability","Liability-like",0.175,0.27,"Table 14 / p. 60"),
        new("JPN-11","Japan","Contractor's All Risks","Property-like",0.35,0.40,"Table 14 / p. 60"),
        new("JPN-12","Japan","Movables All Risks","Property-like",0.175,0.25,"Table 14 / p. 60"),
        new("JPN-13","Japan","Workers' Compensation","Liability-like",0.35,0.22,"Table 14 / p. 60"),
        new("JPN-14","Japan","Misc. Pecuniary Loss","Other",0.35,0.45,"Table 14 / p. 60"),
        new("JPN-15","Japan","Nursing Care Ins.","Other",0.35,0.45,"Table 14 / p. 60"),
        new("JPN-16","Japan","Others","Other",0.35,0.40,"Table 14 / p. 60"),
        new("ANZ-01","Australia and New Zealand","Householders","Property-like",0.30,0.20,"Table 14 / p. 60"),
        new("ANZ-02","Australia and New Zealand","Commercial Motor","Motor-like",0.25,0.20,"Table 14 / p. 60"),
        new("ANZ-03","Australia and New Zealand","Domestic Motor","Motor-like",0.25,0.20,"Table 14 / p. 60"),
        new("ANZ-04","Australia and New Zealand","Other type A","Other",0.25,0.20,"Table 14 / p. 60"),
        new("ANZ-05","Australia and New Zealand","Travel","Other",0.35,0.25,"Table 14 / p. 60"),
        new("ANZ-06","Australia and New Zealand","Fire and ISR","Property-like",0.30,0.25,"Table 14 / p. 60"),
        new("ANZ-07","Australia and New Zealand","Marine and Aviation","Property-like",0.35,0.25,"Table 14 / p. 60"),
        new("ANZ-08","Australia and New Zealand","Consumer Credit","Credit",0.35,0.15,"Table 14 / p. 60"),
        new("ANZ-09","Australia and New Zealand","Other Accident","Other",0.35,0.25,"Table 14 / p. 60"),
        new("ANZ-10","Australia and New Zealand","Other type B","Other",0.35,0.35,"Table 14 / p. 60"),
        new("ANZ-11","Australia and New Zealand","Mortgage","Mortgage",0.45,0.30,"Table 14 / p. 60"),
        new("ANZ-12","Australia and New Zealand","CTP","Motor-like",0.45,0.35,"Table 14 / p. 60"),
        new("ANZ-13","Australia and New Zealand","Public and Product Liability","Liability-like",0.45,0.31,"Table 14 / p. 61"),
        new("ANZ-14","Australia and New Zealand","Professional Indemnity","Liability-like",0.45,0.35,"Table 14 / p. 61"),
        new("ANZ-15","Australia and New Zealand","Employers’ Liability","Liability-like",0.45,0.36,"Table 14 / p. 61"),
        new("ANZ-16","Australia and New Zealand","Short tail medical expenses","Other",0.15,0.25,"Table 14 / p. 61"),
        new("ANZ-17","Australia and New Zealand","Other type C","Other",0.45,0.35,"Table 14 / p. 61"),
        new("ANZ-18","Australia and New Zealand","Householders - non-prop reins","Property-like",0.45,0.30,"Table 14 / p. 61"),
        new("ANZ-19","Australia and New Zealand","Commercial Motor - non-prop reins","Motor-like",0.45,0.30,"Table 14 / p. 61"),
        new("ANZ-20","Australia and New Zealand","Domestic Motor - non-prop reins","Motor-like",0.45,0.30,"Table 14 / p. 61"),
        new("ANZ-21","Australia and New Zealand","Other non-prop reins type A","Other",0.45,0.30,"Table 14 / p. 61"),
        new("ANZ-22","Australia and New Zealand","Travel - non-prop reins","Other",0.45,0.35,"Table 14 / p. 61"),
        new("ANZ-23","Australia and New Zealand","Fire and ISR - non-prop reins","Property-like",0.55,0.40,"Table 14 / p. 61"),
        new("ANZ-24","Australia and New Zealand","Marine and Aviation - non-prop reins","Property-like",0.55,0.40,"Table 14 / p. 61"),
        new("ANZ-25","Australia and New Zealand","Consumer Credit - non-prop reins","Credit",0.55,0.40,"Table 14 / p. 61"),
        new("ANZ-26","Australia and New Zealand","Other Accident - non-prop reins","Other",0.55,0.40,"Table 14 / p. 61"),
        new("ANZ-27","Australia and New Zealand","Other non-prop reins type B","Other",0.55,0.35,"Table 14 / p. 61"),
        new("ANZ-28","Australia and New Zealand","Mortgage - non-prop reins","Mortgage",0.50,0.35,"Table 14 / p. 61"),
        new("ANZ-29","Australia and New Zealand","CTP - non-prop reins","Motor-like",0.55,0.40,"Table 14 / p. 61"),
        new("ANZ-30","Australia and New Zealand","Public and Product Liability - non- prop reins","Liability-like",0.55,0.43,"Table 14 / p. 61"),
        new("ANZ-31","Australia and New Zealand","Professional Indemnity - non-prop reins","Liability-like",0.55,0.40,"Table 14 / p. 61"),
        new("ANZ-32","Australia and New Zealand","Employer’s Liability - non-prop reins","Liability-like",0.55,0.43,"Table 14 / p. 61"),
        new("ANZ-33","Australia and New Zealand","Other non-prop reins type C","Other",0.55,0.40,"Table 14 / p. 61"),
        new("HKG-01","Hong Kong SAR","Accident and health","Other",0.10,0.25,"Table 14 / p. 61"),
        new("HKG-02","Hong Kong SAR","Motor vehicle, damage and liability","Motor-like",0.25,0.15,"Table 14 / p. 61"),
        new("HKG-03","Hong Kong SAR","Aircraft, damage and liability","Property-like",0.45,0.40,"Table 14 / p. 61"),
        new("HKG-04","Hong Kong SAR","Ships, damage and liability","Property-like",0.45,0.40,"Table 14 / p. 62"),
        new("HKG-05","Hong Kong SAR","Goods in transit","Property-like",0.45,0.50,"Table 14 / p. 62"),
        new("HKG-06","Hong Kong SAR","Fire and Property damage","Property-like",0.35,0.20,"Table 14 / p. 62"),
        new("HKG-07","Hong Kong SAR","General liability","Liability-like",0.45,0.26,"Table 14 / p. 62"),
        new("HKG-08","Hong Kong SAR","Pecuniary loss","Other",0.45,0.35,"Table 14 / p. 62"),
        new("HKG-09","Hong Kong SAR","Non-proportional treaty reinsurance","Property-like",0.45,0.25,"Table 14 / p. 62"),
        new("HKG-10","Hong Kong SAR","Proportional treaty reinsurance","Property-like",0.35,0.35,"Table 14 / p. 62"),
        new("KOR-01","Korea","Fire, technology, overseas","Property-like",0.25,0.30,"Table 14 / p. 62"),
        new("KOR-02","Korea","Package","Property-like",0.35,0.50,"Table 14 / p. 62"),
        new("KOR-03","Korea","Maritime","Property-like",0.45,0.45,"Table 14 / p. 62"),
        new("KOR-04","Korea","Personal injury","Other",0.35,0.50,"Table 14 / p. 62"),
        new("KOR-05","Korea","Workers accident, liability","Liability-like",0.125,0.31,"Table 14 / p. 62"),
        new("KOR-06","Korea","Foreigners","Other",0.15,0.10,"Table 14 / p. 62"),
        new("KOR-07","Korea","Advance payment refund guarantee","Credit",0.50,0.50,"Table 14 / p. 62"),
        new("KOR-08","Korea","Other Non-life","Other",0.45,0.50,"Table 14 / p. 62"),
        new("KOR-09","Korea","Private vehicle (personal injury)","Motor-like",0.15,0.30,"Table 14 / p. 62"),
        new("KOR-10","Korea","Private vehicle (property, vehicles damage)","Motor-like",0.25,0.35,"Table 14 / p. 62"),
        new("KOR-11","Korea","Vehicle for commercial or business purpose(personal injury)","Motor-like",0.25,0.20,"Table 14 / p. 62"),
        new("KOR-12","Korea","Vehicle for commercial or business purpose(property, vehicles)","Motor-like",0.25,0.20,"Table 14 / p. 62"),
        new("KOR-13","Korea","Other motor","Motor-like",0.15,0.20,"Table 14 / p. 62"),
        new("SGP-01","Singapore","Personal Accident","Other",0.30,0.25,"Table 14 / p. 62"),
        new("SGP-02","Singapore","Singapore/Health","Other",0.25,0.20,"Table 14 / p. 62"),
        new("SGP-03","Singapore","Singapore/Fire","Property-like",0.30,0.25,"Table 14 / p. 62"),
        new("SGP-04","Singapore","Marine and Aviation - Cargo","Property-like",0.35,0.30,"Table 14 / p. 63"),
        new("SGP-05","Singapore","Motor","Motor-like",0.30,0.25,"Table 14 / p. 63"),
        new("SGP-06","Singapore","Work Injury Compensation","Liability-like",0.35,0.31,"Table 14 / p. 63"),
        new("SGP-07","Singapore","Bonds","Credit",0.35,0.30,"Table 14 / p. 63"),
        new("SGP-08","Singapore","Engineering Construction","Property-like",0.35,0.30,"Table 14 / p. 63"),
        new("SGP-09","Singapore","Credit","Credit",0.35,0.30,"Table 14 / p. 63"),
        new("SGP-10","Singapore","Mortgage","Mortgage",0.35,0.30,"Table 14 / p. 63"),
        new("SGP-11","Singapore","Others- non liability class","Other",0.35,0.30,"Table 14 / p. 63"),
        new("SGP-12","Singapore","Marine and Aviation - Hull","Property-like",0.45,0.35,"Table 14 / p. 63"),
        new("SGP-13","Singapore","Professional indemnity","Liability-like",0.35,0.35,"Table 14 / p. 63"),
        new("SGP-14","Singapore","Public liability","Liability-like",0.35,0.31,"Table 14 / p. 63"),
        new("SGP-15","Singapore","Others - liability class","Liability-like",0.35,0.31,"Table 14 / p. 63"),
        new("TWN-01","Chinese Taipei","Fire - residence","Property-like",0.25,0.40,"Table 14 / p. 63"),
        new("TWN-02","Chinese Taipei","Fire - commercial","Property-like",0.55,0.45,"Table 14 / p. 63"),
        new("TWN-03","Chinese Taipei","Marine - inland cargo","Property-like",0.30,0.25,"Table 14 / p. 63"),
        new("TWN-04","Chinese Taipei","Marine - overseas cargo","Property-like",0.30,0.25,"Table 14 / p. 63"),
        new("TWN-05","Chinese Taipei","Marine - hull","Property-like",0.55,0.45,"Table 14 / p. 63"),
        new("TWN-06","Chinese Taipei","Marine - fish boat","Property-like",0.45,0.45,"Table 14 / p. 63"),
        new("TWN-07","Chinese Taipei","Marine - aircraft","Property-like",0.55,0.45,"Table 14 / p. 63"),
        new("TWN-08","Chinese Taipei","Motor - personal vehicle","Motor-like",0.25,0.25,"Table 14 / p. 63"),
        new("TWN-09","Chinese Taipei","Motor - commercial vehicle","Motor-like",0.25,0.25,"Table 14 / p. 63"),
        new("TWN-10","Chinese Taipei","Motor - personal liability","Motor-like",0.25,0.25,"Table 14 / p. 63"),
        new("TWN-11","Chinese Taipei","Motor - commercial liability","Motor-like",0.25,0.25,"Table 14 / p. 63"),
        new("TWN-12","Chinese Taipei","Liability - public, employer, product, etc.","Liability-like",0.35,0.36,"Table 14 / p. 63"),
        new("TWN-13","Chinese Taipei","Liability - professional","Liability-like",0.35,0.35,"Table 14 / p. 64"),
        new("TWN-14","Chinese Taipei","Engineering","Property-like",0.55,0.45,"Table 14 / p. 64"),
        new("TWN-15","Chinese Taipei","Nuclear power station","Property-like",0.55,0.45,"Table 14 / p. 64"),
        new("TWN-16","Chinese Taipei","Guarantee - surety, fidelity","Credit",0.55,0.45,"Table 14 / p. 64"),
        new("TWN-17","Chinese Taipei","Credit","Credit",0.55,0.45,"Table 14 / p. 64"),
        new("TWN-18","Chinese Taipei","Other property damage","Property-like",0.35,0.40,"Table 14 / p. 64"),
        new("TWN-19","Chinese Taipei","Accident","Other",0.15,0.10,"Table 14 / p. 64"),
        new("TWN-20","Chinese Taipei","Property Damage - commercial earthquake","Property-like",0.45,0.35,"Table 14 / p. 64"),
        new("TWN-21","Chinese Taipei","Comprehensive - personal property and liability","Property-like",0.45,0.45,"Table 14 / p. 64"),
        new("TWN-22","Chinese Taipei","Comprehensive - commercial property and liability","Property-like",0.45,0.45,"Table 14 / p. 64"),
        new("TWN-23","Chinese Taipei","Property damage - typhoon and flood","Property-like",0.55,0.45,"Table 14 / p. 64"),
        new("TWN-24","Chinese Taipei","Property damage - compulsory earthquake","Property-like",0.55,0.45,"Table 14 / p. 64"),
        new("TWN-25","Chinese Taipei","Health","Other",0.15,0.10,"Table 14 / p. 64"),
        new("DEV-01","Other Developed","Motor","Motor-like",0.30,0.20,"Table 14 / p. 64"),
        new("DEV-02","Other Developed","Property damage","Property-like",0.30,0.25,"Table 14 / p. 64"),
        new("DEV-03","Other Developed","Accident, protection and health (APH)","Other",0.35,0.30,"Table 14 / p. 64"),
        new("DEV-04","Other Developed","Short tail medical expenses","Other",0.35,0.25,"Table 14 / p. 64"),
        new("DEV-05","Other Developed","Other short tail","Other",0.35,0.30,"Table 14 / p. 64"),
        new("DEV-06","Other Developed","Marine, Air, Transport (MAT)","Property-like",0.35,0.35,"Table 14 / p. 64"),
        new("DEV-07","Other Developed","Workers' compensation","Liability-like",0.35,0.36,"Table 14 / p. 64"),
        new("DEV-08","Other Developed","Public liability","Liability-like",0.35,0.31,"Table 14 / p. 64"),
        new("DEV-09","Other Developed","Product liability","Liability-like",0.35,0.43,"Table 14 / p. 64"),
        new("DEV-10","Other Developed","Professional indemnity","Liability-like",0.35,0.35,"Table 14 / p. 65"),
        new("DEV-11","Other Developed","Other liability and other long tail","Liability-like",0.35,0.36,"Table 14 / p. 65"),
        new("DEV-12","Other Developed","Non-proportional motor, property damage, APH and MAT","Property-like",0.50,0.40,"Table 14 / p. 65"),
        new("DEV-13","Other Developed","Catastrophe reinsurance","Property-like",0.50,0.40,"Table 14 / p. 65"),
        new("DEV-14","Other Developed","Non-proportional liability","Liability-like",0.50,0.44,"Table 14 / p. 65"),
        new("DEV-15","Other Developed","Non-proportional professional indemnity","Liability-like",0.50,0.40,"Table 14 / p. 65"),
        new("DEV-16","Other Developed","Mortgage insurance","Mortgage",0.45,0.35,"Table 14 / p. 65"),
        new("DEV-17","Other Developed","Commercial credit insurance","Credit",0.45,0.35,"Table 14 / p. 65"),
        new("DEV-18","Other Developed","Other medium-term","Other",0.50,0.40,"Table 14 / p. 65"),
        new("EMG-01","Other Emerging","Motor","Motor-like",0.35,0.25,"Table 14 / p. 65"),
        new("EMG-02","Other Emerging","Property damage","Property-like",0.35,0.30,"Table 14 / p. 65"),
        new("EMG-03","Other Emerging","Accident, protection and health (APH)","Other",0.35,0.30,"Table 14 / p. 65"),
        new("EMG-04","Other Emerging","Short tail medical expenses","Other",0.35,0.25,"Table 14 / p. 65"),
        new("EMG-05","Other Emerging","Other short tail","Other",0.35,0.30,"Table 14 / p. 65"),
        new("EMG-06","Other Emerging","Marine, Air, Transport (MAT)","Property-like",0.35,0.35,"Table 14 / p. 65"),
        new("EMG-07","Other Emerging","Workers' compensation","Liability-like",0.45,0.36,"Table 14 / p. 65"),
        new("EMG-08","Other Emerging","Public liability","Liability-like",0.45,0.36,"Table 14 / p. 65"),
        new("EMG-09","Other Emerging","Product liability","Liability-like",0.45,0.47,"Table 14 / p. 65"),
        new("EMG-10","Other Emerging","Professional indemnity","Liability-like",0.45,0.35,"Table 14 / p. 65"),
        new("EMG-11","Other Emerging","Other liability and other long tail","Liability-like",0.45,0.36,"Table 14 / p. 65"),
        new("EMG-12","Other Emerging","Non-proportional motor, property damage, APH and MAT","Property-like",0.50,0.45,"Table 14 / p. 65"),
        new("EMG-13","Other Emerging","Catastrophe reinsurance","Property-like",0.50,0.45,"Table 14 / p. 65"),
        new("EMG-14","Other Emerging","Non proportional liability","Liability-like",0.50,0.48,"Table 14 / p. 65"),
        new("EMG-15","Other Emerging","Non-proportional professional indemnity","Liability-like",0.50,0.45,"Table 14 / p. 66"),
        new("EMG-16","Other Emerging","Mortgage insurance","Mortgage",0.50,0.40,"Table 14 / p. 66"),
        new("EMG-17","Other Emerging","Commercial credit insurance","Credit",0.50,0.40,"Table 14 / p. 66"),
        new("EMG-18","Other Emerging","Other medium-term","Other",0.55,0.40,"Table 14 / p. 66")
    ];

    /// <summary>
    /// Returns the one table row for segmentId, but only if that row belongs to the calibration
    /// section of the given geography. Both failure cases throw ArgumentException naming the
    /// problem, so callers get either a usable row or an exception, never null. For example,
    /// "usa-06" with a geography whose CalibrationSection is "US" returns the USA-06 row. The same
    /// ID with a geography using "Canada" throws.
    /// </summary>
    public static IcsNonLifeFactorRow Resolve(string segmentId, IcsGeographyRow geography)
    {
        // The input is trimmed and compared without regard to case, so " eea-01 " finds EEA-01.
        // Stored IDs are not trimmed, so they must be written without spaces. A null segmentId
        // gives a null search key, which matches no row, so the message shows an empty ID.
        // SingleOrDefault scans the whole list on every call, because it has to confirm there is
        // no second match. The `??` throws only when no row matched. A duplicate ID would throw
        // InvalidOperationException from SingleOrDefault before this point is reached.
        var row = Rows.SingleOrDefault(x => x.SegmentId.Equals(segmentId?.Trim(),
                      StringComparison.OrdinalIgnoreCase))
                  ?? throw new ArgumentException($"Unknown ICS Non-life SegmentId '{segmentId}'. Select a Table 14 row.");

        // The section test also ignores case, so "us" and "US" are equal. A null
        // CalibrationSection never equals a row's section, so it ends up in this exception too.
        // For example, CAN-15 has section "Canada", so a geography calibrated to "US" gets a
        // message saying CAN-15 belongs to Canada and naming the geography's Jurisdiction and
        // section. This check is what stops one jurisdiction's factors from being used for
        // another. The jurisdiction appears only in the message.
        if (!row.Section.Equals(geography.CalibrationSection, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"{row.SegmentId} belongs to {row.Section}, but {geography.Jurisdiction} uses {geography.CalibrationSection}.");

        // Reached only when exactly one row matched and its section agreed. The row is returned as
        // stored; none of its values are changed for the jurisdiction.
        return row;
    }

    /// <summary>
    /// Gives a fixed number for each of the four category labels that rows can carry in ordinary
    /// aggregation. Liability-like and Property-like give 0.50, Motor-like gives 0.75 and Other
    /// gives 0.25. The match is exact and case-sensitive, unlike Resolve, so "motor-like" or a
    /// label with extra spaces falls through to the throw. Credit and Mortgage rows exist in the
    /// table but always throw here. Callers must route those categories elsewhere before calling. A
    /// null category matches no label and throws as well.
    /// </summary>
    public static double CategoryCorrelation(string category) => category switch
    {
        "Liability-like" => 0.50,
        "Motor-like" => 0.75,
        "Property-like" => 0.50,
        "Other" => 0.25,
        _ => throw new ArgumentException("Mortgage and Credit are transferred outside ordinary Non-life aggregation.")
    };
}
