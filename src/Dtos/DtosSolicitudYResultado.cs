/*
 * Defines the JSON shapes the client exchanges with the licensing engine: an activation request
 * and its result, a deactivation request, and an error body in Problem Details form. Each property
 * is bound to a camelCase JSON key through JsonPropertyName, so renaming a C# property leaves the
 * wire format unchanged, while editing an attribute string changes the contract.
 * ApiProblem.Message returns Detail when it has non-whitespace text, else Title, else an empty
 * string; for example, Detail "  " with Title "Clave inválida" yields "Clave inválida".
 */
using System.Text.Json.Serialization;

namespace Dravonix.Licencias.Cliente.Dtos;

/// <summary>
/// Solicitud de activación enviada por la aplicación cliente.
/// Espeja el contrato de entrada del motor central.
/// </summary>
public sealed record ActivateRequest
{
    [JsonPropertyName("clave")]
    public required string Clave { get; init; }

    [JsonPropertyName("correo")]
    public required string Correo { get; init; }

    [JsonPropertyName("nombre")]
    public required string Nombre { get; init; }

    /// <summary>
    /// Empresa, SistemaOperativo and NombreEquipo are nullable and not required, so callers may
    /// omit them from the initializer, and default serializer options then write them as null.
    /// </summary>
    [JsonPropertyName("empresa")]
    public string? Empresa { get; init; }

    [JsonPropertyName("softwareCodigo")]
    public required string SoftwareCodigo { get; init; }

    [JsonPropertyName("version")]
    public required string Version { get; init; }

    [JsonPropertyName("plataforma")]
    public required string Plataforma { get; init; }

    [JsonPropertyName("sistemaOperativo")]
    public string? SistemaOperativo { get; init; }

    [JsonPropertyName("nombreEquipo")]
    public string? NombreEquipo { get; init; }

    [JsonPropertyName("huellaEquipo")]
    public required string HuellaEquipo { get; init; }
}

/// <summary>
/// Resultado de la activación tal como entrega el motor.
/// </summary>
public sealed record ActivationResponse
{
    [JsonPropertyName("exito")]
    public bool Exito { get; init; }

    /// <summary>
    /// Integer outcome code that sits beside Exito; ApiProblem has a field with the same JSON key.
    /// </summary>
    [JsonPropertyName("resultado")]
    public int Resultado { get; init; }

    [JsonPropertyName("mensaje")]
    public string Mensaje { get; init; }

    [JsonPropertyName("licenciaGuid")]
    public string? LicenciaGuid { get; init; }

    [JsonPropertyName("software")]
    public string? Software { get; init; }

    [JsonPropertyName("tipo")]
    public string? Tipo { get; init; }

    /// <summary>
    /// Nullable, so a missing or null expiraUtc deserializes to null rather than to a default date.
    /// </summary>
    [JsonPropertyName("expiraUtc")]
    public DateTimeOffset? ExpiraUtc { get; init; }

    [JsonPropertyName("diasRestantes")]
    public int? DiasRestantes { get; init; }

    /// <summary>
    /// These ints are not nullable, so when the JSON omits them they stay 0.
    /// </summary>
    [JsonPropertyName("maxActivaciones")]
    public int MaxActivaciones { get; init; }

    [JsonPropertyName("equiposActivos")]
    public int EquiposActivos { get; init; }

    [JsonPropertyName("token")]
    public string? Token { get; init; }

    [JsonPropertyName("validoHastaUtc")]
    public DateTimeOffset? ValidoHastaUtc { get; init; }

    [JsonPropertyName("clave")]
    public string? Clave { get; init; }

    [JsonPropertyName("esPrueba")]
    public bool EsPrueba { get; init; }
}

/// <summary>
/// Solicitud de desactivación espejo del contrato del motor.
/// </summary>
public sealed record DeactivateRequest
{
    [JsonPropertyName("clave")]
    public required string Clave { get; init; }

    /// <summary>
    /// Holds only the key and the machine fingerprint, the same two values ActivateRequest sends
    /// under the same JSON keys.
    /// </summary>
    [JsonPropertyName("huellaEquipo")]
    public required string HuellaEquipo { get; init; }
}

/// <summary>
/// Respuesta Problem Details entregada por el motor ante error.
/// </summary>
public sealed record ApiProblem
{
    [JsonPropertyName("title")]
    public string? Title { get; init; }

    [JsonPropertyName("detail")]
    public string? Detail { get; init; }

    [JsonPropertyName("resultado")]
    public int Resultado { get; init; }

    [JsonPropertyName("resultadoNombre")]
    public string? ResultadoNombre { get; init; }

    /// <summary>
    /// Mensaje legible preferido: Detail si existe, de lo contrario Title.
    /// </summary>
    public string Message() =>
        string.IsNullOrWhiteSpace(Detail)
            ? (string.IsNullOrWhiteSpace(Title) ? string.Empty : Title)
            : Detail;
}
