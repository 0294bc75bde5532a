namespace MimeNo.Engine.SouthAfrica;

internal sealed partial class SamCalculation
{
}
