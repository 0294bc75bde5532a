using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// Licensing guard placed inside the engine calculation entry points. It remains inert unless the
/// host assigns a policy.
/// </summary>
public static class CalculationGate
{
    private static Func<RunModel, string>? _check;

    /// <summary>
    /// Optional policy returning a non-empty message when the calculation must be refused.
    /// Reads and writes are volatile.
    /// </summary>
    public static Func<RunModel, string>? Check
    {
        // The volatile read makes a policy assigned on another thread visible here without a lock.
        get => Volatile.Read(ref _check);
        set => Volatile.Write(ref _check, value);
    }

    /// <summary>Throws if the current calculation is not admitted; no-op when no policy is set.</summary>
    public static void Enforce(RunModel run)
    {
        ArgumentNullException.ThrowIfNull(run);
        // The property is copied to a local once, so the policy checked for null is the same one
        // invoked, even if Check is replaced at the same time.
        var check = Check;
        if (check is null) return;
        var message = check(run);
        // A null or empty message means the run is admitted. Any other text becomes the exception
        // message.
        if (!string.IsNullOrEmpty(message))
            throw new CalculationRefusedException(message);
    }
}

/// <summary>Thrown when the calculation gate refuses to run a requested figure.</summary>
public sealed class CalculationRefusedException : InvalidOperationException
{
    public CalculationRefusedException(string message) : base(message) { }
    public CalculationRefusedException() : this("This run cannot be calculated with your licence.") { }
    public CalculationRefusedException(string message, Exception innerException) : base(message, innerException) { }
}
