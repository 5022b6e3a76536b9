/*
 * Carries Clave and HuellaEquipo, both required in initializers and serialized under fixed JSON
 * keys.
 */
using System.Text.Json.Serialization;
namespace Dravonix.Licencias.Cliente.Dtos;
public sealed record ValidateRequest() {
    [JsonPropertyName("clave")] public required string Clave { get; init; }
    [JsonPropertyName("huellaEquipo")] public required string HuellaEquipo { get; init; }
}
