/*
 * Declares a single-call contract that turns a regime activation request into a result.
 */
namespace MimeNo.Services;

public interface IRegimeActivationService
{
    RegimeActivationResult Calculate(RegimeActivationRequest request);
}
