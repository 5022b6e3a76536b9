using Dravonix.Licencias.Cliente.Dtos;

namespace Dravonix.Licencias.Cliente;

/// <summary>
/// Resuelve el estado de la licencia a partir del token guardado y la huella
/// de este equipo, y habla con el servidor para prueba, activación,
/// revalidación y liberación.
///
/// Además se recuerda el instante más tardío que se ha visto, para detectar
/// que el reloj retrocedió cuando el token guardado ya prometía otra cosa.
/// </summary>
public sealed class LicenseManager
{
    private readonly LicenseStore _store;
    private readonly LicenseClient _client;
    private readonly IMachineFingerprint _fingerprint;
    private readonly LicenseOptions _options;
    private readonly TimeProvider _time;

    public LicenseManager(
        LicenseOptions options,
        LicenseStore store,
        LicenseClient client,
        IMachineFingerprint fingerprint,
        TimeProvider? time = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _fingerprint = fingerprint ?? throw new ArgumentNullException(nameof(fingerprint));
        _time = time ?? TimeProvider.System;
    }

    /// <summary>La huella de este equipo, expuesta para soporte.</summary>
    public string Fingerprint => _fingerprint.Compute();

    /// <summary>Cuándo es ahora, según el reloj de este equipo.</summary>
    public DateTimeOffset Now => _time.GetUtcNow();

    /// <summary>Solo lo que puede mostrarse. Nunca la clave ni la firma.</summary>
    public string KeySuffix => _store.Load().KeySuffix ?? string.Empty;

    /// <summary>
    /// La clave guardada completa, para reimprimirla. Local y no pasa por el
    /// servidor.
    /// </summary>
    public string? Key => _store.ReadKey();

    /// <summary>
    /// Decide el estado sin red, para poder abrir el mostrador siempre.
    /// </summary>
    public LicenseState Resolve()
    {
        var stored = _store.Load();
        var now = Now;

        // Si ya se vio un instante posterior a ahora, el reloj retrocedió y se
        // verifica con el instante más tardío visto.
        var seenAt = stored.HighWaterMarkUtc is { } mark && mark > now ? mark : now;

        // Verification uses the latest instant seen rather than the clock, so a clock turned back
        // does not make an expired token valid again.
        var (problem, payload) = LicenseToken.Verify(stored.Token, Fingerprint, seenAt, _options);
        LicenseStatus status;
        switch (problem)
        {
            // Whether the session counts as a trial comes from the stored flag, not from the
            // token.
            case TokenProblem.None: status = stored.IsTrial ? LicenseStatus.Trial : LicenseStatus.Active; break;
            case TokenProblem.Missing: status = LicenseStatus.NotActivated; break;
            case TokenProblem.Expired: status = LicenseStatus.Expired; break;
            case TokenProblem.NeedsRevalidation: status = LicenseStatus.RequiresRevalidation; break;
            case TokenProblem.RevalidationOverdue: status = LicenseStatus.RevalidationOverdue; break;
            // Any other token problem, such as a bad signature or a fingerprint mismatch, maps to
            // Invalid.
            default: status = LicenseStatus.Invalid; break;
        }

        // Remember is called with the real clock value; it only moves the mark forward when there
        // is a token.
        Remember(stored, now);

        // La clave se lee con ReadKey cuando se necesita reimprimirla; el estado
        // no la lleva.
        return new LicenseState(
            status,
            payload,
            KeySuffix: string.Empty,
            IsTrial: stored.IsTrial,
            MaxActivations: stored.MaxActivations,
            ActiveDevices: stored.ActiveDevices);
    }

    /// <summary>
    /// Si toca revalidar en línea ahora mismo.
    /// </summary>
    public bool ShouldRevalidate(LicenseState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.Status is LicenseStatus.NotActivated or LicenseStatus.Invalid)
        {
            return false;
        }

        if (state.Status is LicenseStatus.RequiresRevalidation or LicenseStatus.RevalidationOverdue)
        {
            return true;
        }

        // Outside those states, revalidation is due once the token's Vt falls within
        // RevalidateWindow. For example, with a 7-day window, a token valid for 5 more days is
        // due. A token without Vt never triggers it here.
        return state.Payload?.Vt is { } validUntil && validUntil - Now <= _options.RevalidateWindow;
    }

    /// <summary>Inicia la prueba en este equipo.</summary>
    public async Task<LicenseState> StartTrialAsync(
        string email,
        string name,
        string? company = null,
        CancellationToken cancellationToken = default)
    {
        var request = new TrialRequest
        {
            SoftwareCodigo = _options.SoftwareCode,
            Correo = email,
            Nombre = name,
            Empresa = company,
            Version = _options.Version,
            Plataforma = LicenseOptions.CurrentPlatform(),
            SistemaOperativo = LicenseOptions.CurrentOperatingSystem(),
            NombreEquipo = LicenseOptions.CurrentMachineName(),
            HuellaEquipo = Fingerprint,
        };

        var outcome = await _client.TrialAsync(request, cancellationToken).ConfigureAwait(false);
        // The trial request carries no key, so Apply falls back to any key in the response.
        return Apply(outcome, isTrial: true);
    }

    /// <summary>
    /// Activa una licencia concreta en este equipo.
    /// </summary>
    public async Task<LicenseState> ActivateAsync(
        string key,
        string email,
        string name,
        string? company = null,
        CancellationToken cancellationToken = default)
    {
        // Only the key is checked for null; the email and name are sent as given.
        ArgumentNullException.ThrowIfNull(key);

        // La clave se normaliza aquí, no al teclearse, para que pueda
        // pegarse con la forma en que la dio quien la compró.
        var clean = key.Trim().ToUpperInvariant();

        var request = new ActivateRequest
        {
            Clave = clean,
            Correo = email,
            Nombre = name,
            Empresa = company,
            SoftwareCodigo = _options.SoftwareCode,
            Version = _options.Version,
            Plataforma = LicenseOptions.CurrentPlatform(),
            SistemaOperativo = LicenseOptions.CurrentOperatingSystem(),
            NombreEquipo = LicenseOptions.CurrentMachineName(),
            HuellaEquipo = Fingerprint,
        };

        var outcome = await _client.ActivateAsync(request, cancellationToken).ConfigureAwait(false);
        return Apply(outcome, isTrial: false, key: clean);
    }

    /// <summary>
    /// Revalida en línea la licencia guardada con la clave guardada.
    /// </summary>
    public async Task<LicenseState> RevalidateAsync(CancellationToken cancellationToken = default)
    {
        var key = _store.ReadKey();
        // With no stored key there is nothing to send, so only the offline state is returned.
        if (string.IsNullOrEmpty(key))
        {
            return Resolve();
        }

        var request = new ValidateRequest
        {
            Clave = key,
            HuellaEquipo = Fingerprint,
        };

        var outcome = await _client.ValidateAsync(request, cancellationToken).ConfigureAwait(false);

        // When the server was not reached, the stored token is kept and the offline message is
        // attached.
        if (!outcome.Reached)
        {
            return Resolve() with { Message = outcome.Message, Text = outcome.Text };
        }

        // The trial flag is taken from storage, because a validation request does not say whether
        // this is a trial.
        return Apply(outcome, _store.Load().IsTrial, key: key);
    }

    /// <summary>
    /// Suelta la activación de este equipo y vacía lo guardado. Si el servidor
    /// rehúsa, no se borra nada aquí.
    /// </summary>
    public async Task<LicenseState> ReleaseAsync(CancellationToken cancellationToken = default)
    {
        var key = _store.ReadKey();
        // With no key there is no seat to release, so the local data is cleared without contacting
        // the server.
        if (string.IsNullOrEmpty(key))
        {
            _store.Clear();
            return LicenseState.None;
        }

        var request = new DeactivateRequest
        {
            Clave = key,
            HuellaEquipo = Fingerprint,
        };

        var outcome = await _client.DeactivateAsync(request, cancellationToken).ConfigureAwait(false);

        // If the server refuses or cannot be reached, nothing is cleared and the stored state is
        // returned with the reason.
        if (!outcome.IsSuccess)
        {
            return Resolve() with { Message = outcome.Message, Text = outcome.Text };
        }

        _store.Clear();
        return LicenseState.None with { Message = outcome.Message, Text = outcome.Text };
    }

    /// <summary>
    /// The key is known only for activation and revalidation; for trials it comes from the response
    /// or from storage.
    /// </summary>
    private LicenseState Apply(LicenseOutcome outcome, bool isTrial, string? key = null)
    {
        // Sin respuesta no hay nada aplicable: se conserva lo que había y se
        // informa de que no se pudo contactar.
        if (!outcome.Reached)
        {
            return Resolve() with { Message = outcome.Message, Text = outcome.Text };
        }

        if (!outcome.IsSuccess)
        {
            // Resolve runs first, so the fields other than Status reflect what is stored.
            var current = Resolve();

            // Lo que dijo el servidor decide lo que se ve.
            var status = outcome.Result switch
            {
                3 or 10 => LicenseStatus.Expired,
                4 => LicenseStatus.Revoked,
                _ => current.Status,
            };

            return current with { Status = status, Message = outcome.Message, Text = outcome.Text };
        }

        // IsSuccess implies Reached, and every reached success path passes a response, so it is
        // not null here.
        var response = outcome.Response!;
        var stored = _store.Load();
        var now = Now;

        // This is the only place a successful result writes the token; on failure the stored token
        // is left untouched.
        _store.Save(new StoredLicense
        {
            // Una respuesta sin token conserva el token guardado.
            Token = response.Token ?? stored.Token,
            KeySuffix = Suffix(key ?? response.Clave ?? _store.ReadKey()),
            LastValidatedUtc = now,
            IsTrial = response.EsPrueba || isTrial,
            MaxActivations = response.MaxActivaciones,
            ActiveDevices = response.EquiposActivos,
            HighWaterMarkUtc = Latest(stored.HighWaterMarkUtc, now),
        });

        // La clave completa se guarda aparte del estado, para poder reimprimirla.
        if (!string.IsNullOrEmpty(response.Clave))
        {
            // The key returned by the server takes precedence over the one the user typed.
            _store.WriteKey(response.Clave);
        }
        else if (!string.IsNullOrEmpty(key))
        {
            _store.WriteKey(key);
        }

        // Resolve runs again so the returned status comes from the new token, not from the
        // response.
        return Resolve() with { Message = outcome.Message, Text = outcome.Text };
    }

    /// <summary>Guarda el instante actual como el más tardío visto, salvo que ya haya uno igual o posterior junto a un token.</summary>
    private void Remember(StoredLicense stored, DateTimeOffset now)
    {
        // With a token, an equal or later mark is kept, so the rollback evidence survives. Without
        // a token, the mark is overwritten with now.
        if (stored.Token is not null && stored.HighWaterMarkUtc is { } seen && seen >= now)
        {
            return;
        }

        try
        {
            // A failure to save the mark must not stop the state from being resolved.
            _store.Save(stored with { HighWaterMarkUtc = now });
        }
        catch (IOException)
        {
            // Sin archivo, el reloj pasado no puede probarse; no se aborta el estado.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static DateTimeOffset Latest(DateTimeOffset? seen, DateTimeOffset now) =>
        seen is { } mark && mark > now ? mark : now;

    /// <summary>
    /// Whitespace-only or null keys give an empty suffix rather than throwing.
    /// </summary>
    private static string Suffix(string? key) =>
        !string.IsNullOrWhiteSpace(key) && key.Length >= 4 ? key[^4..] : string.Empty;
}
