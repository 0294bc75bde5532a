#nullable enable

using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// Asks for a second solvency overlay to be activated on a run.
/// </summary>
/// <param name="RunJson">The run to activate, as JSON.</param>
/// <param name="SharedPackageJson">The shared package of the run, as JSON.</param>
/// <param name="Overlay">The overlay to activate on this copy of the run.</param>
public sealed record RegimeActivationRequest(string RunJson, string SharedPackageJson, RegimeOverlay Overlay = RegimeOverlay.BermudaBscr);
