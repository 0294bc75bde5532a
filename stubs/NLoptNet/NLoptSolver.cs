// Stands in for NLoptNet's NLoptSolver (the NLoptNet package, which no registry here serves).
// The optimiser calls NLopt's C API itself and only looks in this assembly for an embedded NLopt
// library; this stand-in embeds none, so the library comes from the system (Debian's libnlopt0).
namespace NLoptNet;

/// <summary>Marks the NLoptNet assembly, in which NonlinearSolver looks for an embedded NLopt library.</summary>
public sealed class NLoptSolver
{
}
