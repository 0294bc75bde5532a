/*
 * Carries one solver result: status text, optimality flag, point and objective.
 */
namespace MimeNo.Bratedor;

public sealed record ExactSolution(string Status, bool Optimal, double[] X, double Objective);
