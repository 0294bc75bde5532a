namespace MimeNo.Engine.Bermuda;

public sealed partial class BermudaBscrEngine
{
}
