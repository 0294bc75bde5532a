/*
 * Deep-copies a RunModel by a JSON round-trip. The CurveBuild property is removed from RunModel's
 * serialisation contract, and the copy then takes the source's curve build object by reference.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using MimeNo.Models;

namespace MimeNo.Engine;

public static class RunModelCloning
{
    /// <summary>
    /// The modifier runs for every type's contract but only changes RunModel's, so CurveBuild is
    /// neither written nor read, and nested types keep all their properties.
    /// </summary>
    private static readonly JsonSerializerOptions WithoutCurveBuild = new()
    {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                static info =>
                {
                    if (info.Type != typeof(RunModel))
                    {
                        return;
                    }

                    var curveBuild = info.Properties.FirstOrDefault(p => p.Name == "CurveBuild");
                    if (curveBuild is not null)
                    {
                        info.Properties.Remove(curveBuild);
                    }
                }
            }
        }
    };

    public static RunModel Clone(RunModel run, string failureMessage)
    {
        ArgumentNullException.ThrowIfNull(run);

        // The curve build is left out of the serialised copy and shared by reference instead.
        var clone = JsonSerializer.Deserialize<RunModel>(JsonSerializer.Serialize(run, WithoutCurveBuild), WithoutCurveBuild);
        // The caller supplies the message raised when deserialisation yields null.
        if (clone is null)
        {
            throw new InvalidOperationException(failureMessage);
        }

        clone.CurveBuild = run.CurveBuild;
        return clone;
    }
}
