using System.Text.Json.Serialization;
using Dravonix.Licencias.Cliente.Dtos;

namespace Dravonix.Licencias.Cliente;

/// <summary>
/// Los tipos que viajan como JSON, con su serialización generada al compilar.
/// Los nombres del contrato van en los <c>[JsonPropertyName]</c> de cada tipo.
/// </summary>
[JsonSerializable(typeof(TrialRequest))]
[JsonSerializable(typeof(ActivateRequest))]
[JsonSerializable(typeof(ValidateRequest))]
[JsonSerializable(typeof(DeactivateRequest))]
[JsonSerializable(typeof(ActivationResponse))]
[JsonSerializable(typeof(ApiProblem))]
[JsonSerializable(typeof(StoredLicense))]
[JsonSerializable(typeof(LicensePayload))]
internal sealed partial class LicenseJson : JsonSerializerContext
{
}
