namespace MimeNo.Licensing;

/// <summary>Thrown when a licence is refused, naming the first thing that is wrong with it.</summary>
public sealed class LicenceException : Exception
{
    public LicenceException(LicenceProblem problem, string message) : base(message)
    {
        Problem = problem;
    }

    /// <summary>What is wrong with the licence.</summary>
    public LicenceProblem Problem { get; }
}
