using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Dravonix.Licencias.Cliente.Dtos;

namespace Dravonix.Licencias.Cliente;

/// <summary>
/// Habla con el servidor y no sabe nada más. Convierte una llamada en un
/// <see cref="LicenseOutcome"/>: una respuesta que no se pudo leer, una que dice
/// "no" y una red inalcanzable son outcomes; solo la cancelación del llamador se
/// propaga.
/// </summary>
public sealed class LicenseClient
{
    private readonly HttpClient _http;
    private readonly LicenseOptions _options;

    /// <summary>
    /// A supplied HttpClient keeps its own timeout; options.Timeout applies only to the client
    /// created here.
    /// </summary>
    public LicenseClient(LicenseOptions options, HttpClient? http = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _http = http ?? new HttpClient { Timeout = options.Timeout };
    }

    /// <summary>Sin servidor no hay con quién hablar, y la respuesta lo dice en vez de fallar.</summary>
    public bool IsConfigured => _options.BaseAddress is not null;

    public Task<LicenseOutcome> TrialAsync(TrialRequest request, CancellationToken cancellationToken = default)
        => PostAsync("prueba", request, LicenseJson.Default.TrialRequest, cancellationToken);

    public Task<LicenseOutcome> ActivateAsync(ActivateRequest request, CancellationToken cancellationToken = default)
        => PostAsync("activar", request, LicenseJson.Default.ActivateRequest, cancellationToken);

    public Task<LicenseOutcome> ValidateAsync(ValidateRequest request, CancellationToken cancellationToken = default)
        => PostAsync("validar", request, LicenseJson.Default.ValidateRequest, cancellationToken);

    public Task<LicenseOutcome> DeactivateAsync(DeactivateRequest request, CancellationToken cancellationToken = default)
        => PostAsync("desactivar", request, LicenseJson.Default.DeactivateRequest, cancellationToken);

    private async Task<LicenseOutcome> PostAsync<T>(
        string path, T request, JsonTypeInfo<T> type, CancellationToken cancellationToken)
    {
        // With no base address, no request is sent, and the caller gets an offline outcome rather
        // than an exception.
        if (_options.BaseAddress is null)
        {
            return LicenseOutcome.Offline(new LicenseText("LicNoServer", null));
        }

        HttpResponseMessage response;
        try
        {
            // A relative path resolves against BaseAddress by URI rules. Without a trailing slash,
            // the last segment of the base is replaced.
            response = await _http.PostAsJsonAsync(new Uri(_options.BaseAddress, path), request, type, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            // Sin red: se conoce. Distinto de "no pude leer", que sí es el servidor.
            return LicenseOutcome.Offline(new LicenseText("LicNoContact", e.Message));
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A timeout surfaces as TaskCanceledException. The filter lets the caller's own
            // cancellation propagate and turns only the timeout into an outcome.
            return LicenseOutcome.Offline(new LicenseText("LicNoAnswer", null));
        }

        // The response is disposed after the body has been read, including when reading throws.
        using (response)
        {
            return await ReadAsync(response, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Convierte la respuesta HTTP en el resultado. Aquí se decide qué mensaje
    /// gana cuando el servidor dice "no".
    /// </summary>
    private static async Task<LicenseOutcome> ReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // El racionamiento no llega con código: llega con la petición de ir
        // más despacio.
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            // Code 8 marks throttling. The retry delay comes from Retry-After when it is given as
            // a delta; otherwise it is one minute. A Retry-After given as a date also falls back
            // to one minute.
            return new LicenseOutcome(
                8,
                null,
                "LicTooMany",
                Reached: true,
                RetryAfter: response.Headers.RetryAfter?.Delta ?? TimeSpan.FromMinutes(1),
                Text: new LicenseText("LicTooMany", null));
        }

        // The body is read even for errors, because the server's problem document carries the
        // result code.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (response.IsSuccessStatusCode)
        {
            // A 2xx response that is empty or is not JSON is still counted as reached, with code
            // 0, so it is never treated as success.
            var ok = Parse(body, LicenseJson.Default.ActivationResponse);
            return ok is null
                ? new LicenseOutcome(0, null, "LicUnreadable", Reached: true, Text: new LicenseText("LicUnreadable", null))
                : new LicenseOutcome(ok.Resultado, ok, ok.Mensaje ?? string.Empty, Reached: true);
        }

        // For a non-2xx status, a readable problem body supplies the code and message. Otherwise
        // the numeric status, for example "503", goes into the text.
        var problem = Parse(body, LicenseJson.Default.ApiProblem);
        return problem is null
            ? new LicenseOutcome(0, null, "LicHttpStatus", Reached: true, Text: new LicenseText("LicHttpStatus", ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture)))
            : new LicenseOutcome(problem.Resultado, null, problem.Message(), Reached: true);
    }

    /// <summary>
    /// Lee el cuerpo; devuelve null si está vacío o no es JSON válido.
    /// </summary>
    private static T? Parse<T>(string body, JsonTypeInfo<T> type) where T : class
    {
        // Empty or whitespace bodies are skipped, so the deserializer is never handed an empty
        // string.
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            // A JSON literal null also comes back as null here. Only JsonException is caught, so
            // other failures propagate.
            return JsonSerializer.Deserialize(body, type);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
