/*
 * Defines the decoded body of a licence token, mapping short JSON keys to properties through
 * JsonPropertyName. Most fields are nullable, so keys missing from the JSON stay null.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dravonix.Licencias.Cliente
{
    public sealed record LicensePayload
    {
        [JsonPropertyName("lid")]  public string? Lid { get; init; }
        [JsonPropertyName("sw")]   public string? Sw { get; init; }
        [JsonPropertyName("vmaj")] public int? Vmaj { get; init; }
        [JsonPropertyName("tipo")] public int Tipo { get; init; }
        [JsonPropertyName("emi")]  public DateTimeOffset? Emi { get; init; }
        [JsonPropertyName("exp")]  public DateTimeOffset? Exp { get; init; }
        [JsonPropertyName("hwid")] public string? Hwid { get; init; }
        [JsonPropertyName("cli")]  public string? Cli { get; init; }
        [JsonPropertyName("iat")]  public DateTimeOffset? Iat { get; init; }
        [JsonPropertyName("vt")]   public DateTimeOffset? Vt { get; init; }

        /// <summary>
        /// A Tipo of 1 or a missing Exp counts as perpetual. JsonIgnore keeps this computed value
        /// out of serialization.
        /// </summary>
        [JsonIgnore]
        public bool IsPerpetual => Tipo == 1 || Exp is null;
    }
}
