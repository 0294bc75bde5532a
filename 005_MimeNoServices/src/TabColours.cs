/*
 * Hex colour strings in #RRGGBB form used as regime tab colours, with one static class per
 * jurisdiction and one constant per regime; Canada has two.
 */
namespace MimeNo.Services;

/// <summary>
/// These are const, so each value is copied into calling assemblies at compile time, and changing
/// one needs those callers rebuilt.
/// </summary>
public static class AustraliaTabColours
{
    public const string Lagic = "#4F7A32";
}

public static class CanadaTabColours
{
    public const string Licat = "#9E3A2C";
    public const string Mct = "#A8612A";
}

public static class ChinaTabColours
{
    public const string Cross = "#8C6D1F";
}

public static class HongKongTabColours
{
    public const string HkRbc = "#7C2C70";
}

public static class SandPTabColours
{
    public const string SandP = "#B5132B";
}

public static class SingaporeTabColours
{
    public const string SgRbc = "#AD3D52";
}

public static class SouthAfricaTabColours
{
    public const string Sam = "#6B4A2E";
}

public static class SwitzerlandTabColours
{
    public const string Sst = "#4A5059";
}
