using System.Text.Json.Serialization;

namespace Dravonix.Licencias.Cliente;

/// <summary>
/// Lo que queda guardado cuando se cierra el programa.
/// </summary>
public sealed record StoredLicense
{
    /// <summary>
    /// The JSON names are the contract with files already saved on disk; renaming them loses the
    /// stored licence on the next start.
    /// </summary>
    [JsonPropertyName("token")]
    public string? Token { get; init; }

    /// <summary>
    /// Sufijo que identifica la llave sin guardarla.
    /// </summary>
    [JsonPropertyName("claveSufijo")]
    public string? KeySuffix { get; init; }

    /// <summary>Cuándo respondió el servidor por última vez (UTC).</summary>
    [JsonPropertyName("ultimaRevalidacionUtc")]
    public DateTimeOffset? LastValidatedUtc { get; init; }

    /// <summary>Una licencia de prueba.</summary>
    [JsonPropertyName("esPrueba")]
    public bool IsTrial { get; init; }

    /// <summary>Los equipos que PERMITE la llave. Para «X de Y».</summary>
    [JsonPropertyName("maxActivaciones")]
    public int MaxActivations { get; init; }

    /// <summary>Los equipos que la tienen ahora mismo. Para «X de Y».</summary>
    [JsonPropertyName("equiposActivos")]
    public int ActiveDevices { get; init; }

    /// <summary>
    /// La fecha más tardía que ha conocido este equipo.
    /// </summary>
    [JsonPropertyName("fechaMaximaVistaUtc")]
    public DateTimeOffset? HighWaterMarkUtc { get; init; }
}
