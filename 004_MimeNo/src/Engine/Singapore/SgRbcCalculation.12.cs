namespace MimeNo.Engine.Singapore;

internal sealed partial class SgRbcCalculation
{
}
