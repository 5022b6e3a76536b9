/*
 * Trial request body serialized with System.Text.Json, where each JsonPropertyName attribute fixes
 * the JSON key whatever naming policy the serializer uses.
 */
using System.Text.Json.Serialization;
namespace Dravonix.Licencias.Cliente.Dtos;
public sealed record TrialRequest() {
    /// <summary>
    /// Required properties must be set in the object initializer, or the construction does not
    /// compile.
    /// </summary>
    [JsonPropertyName("softwareCodigo")] public required string SoftwareCodigo { get; init; }
    [JsonPropertyName("correo")] public required string Correo { get; init; }
    [JsonPropertyName("nombre")] public required string Nombre { get; init; }
    /// <summary>
    /// Optional values default to null and, unless null-ignoring options are configured, serialize
    /// as JSON null.
    /// </summary>
    [JsonPropertyName("empresa")] public string? Empresa { get; init; }
    [JsonPropertyName("telefono")] public string? Telefono { get; init; }
    [JsonPropertyName("pais")] public string? Pais { get; init; }
    [JsonPropertyName("version")] public required string Version { get; init; }
    [JsonPropertyName("plataforma")] public required string Plataforma { get; init; }
    [JsonPropertyName("sistemaOperativo")] public string? SistemaOperativo { get; init; }
    [JsonPropertyName("nombreEquipo")] public string? NombreEquipo { get; init; }
    [JsonPropertyName("huellaEquipo")] public required string HuellaEquipo { get; init; }
}
