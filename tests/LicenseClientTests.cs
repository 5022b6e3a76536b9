/*
 * Tests LicenseClient against a handler that records every request, checking how each kind of
 * answer or failure becomes an outcome. The cases are: no base address, a 429 with Retry-After, an
 * unreadable 200 body, a non-JSON error status, and a timeout compared with the caller's own
 * cancellation. Each client gets its own HttpClient around the handler, so a test can set its
 * timeout.
 */
using System.Net;
using Dravonix.Licencias.Cliente.Dtos;

namespace Dravonix.Licencias.Cliente.Tests;

// The client's outcomes.
public class LicenseClientTests
{
    /// <summary>
    /// The shared request carries this machine's fingerprint, computed once for the class.
    /// </summary>
    private static readonly ValidateRequest Request = new() { Clave = "ABCD-1234", HuellaEquipo = new PortableMachineFingerprint().Compute() };

    private static LicenseClient Client(Handler handler, TimeSpan? timeout = null) =>
        new(Setup.Options, new HttpClient(handler) { Timeout = timeout ?? TimeSpan.FromSeconds(20) });

    [Fact]
    public async Task WithNoBaseAddress_IsOfflineWithoutACall()
    {
        var handler = Handler.Unreachable();
        // A with-copy sets BaseAddress to null; the client must then report itself unconfigured,
        // give LicNoServer and leave the handler with no recorded call.
        var client = new LicenseClient(Setup.Options with { BaseAddress = null! }, new HttpClient(handler));

        var outcome = await client.ValidateAsync(Request);

        Assert.False(client.IsConfigured);
        Assert.False(outcome.Reached);
        Assert.Equal("LicNoServer", outcome.Text!.Key);
        Assert.Empty(handler.Calls);
    }

    [Fact]
    public async Task TooManyRequests_GivesResultEightAndTheDelay()
    {
        var handler = new Handler((_, _) =>
        {
            var response = new HttpResponseMessage(HttpStatusCode.TooManyRequests);
            // The 30-second Retry-After must come back unchanged in outcome.RetryAfter, with
            // result 8 for this status.
            response.Headers.RetryAfter = new(TimeSpan.FromSeconds(30));
            return Task.FromResult(response);
        });

        var outcome = await Client(handler).ValidateAsync(Request);

        Assert.Equal(8, outcome.Result);
        Assert.Equal(TimeSpan.FromSeconds(30), outcome.RetryAfter);
        Assert.False(outcome.IsSuccess);
    }

    [Fact]
    public async Task AnUnreadableSuccess_IsReachedButNotSuccess()
    {
        // A 200 whose body is HTML counts as reached but not as success, and its text key is
        // LicUnreadable.
        var outcome = await Client(Handler.Answering(HttpStatusCode.OK, "<html>ok</html>")).ActivateAsync(new ActivateRequest
        {
            Clave = "ABCD-1234", Correo = "ana@example.com", Nombre = "Ana", SoftwareCodigo = "PRUEBAS",
            Version = "1.0.0", Plataforma = "Linux", HuellaEquipo = Request.HuellaEquipo,
        });

        Assert.True(outcome.Reached);
        Assert.False(outcome.IsSuccess);
        Assert.Equal("LicUnreadable", outcome.Text!.Key);
    }

    [Fact]
    public async Task ANonJsonError_GivesTheHttpStatus()
    {
        // A 503 with a plain-text body still counts as reached; the text carries the status number
        // "503" as its argument.
        var outcome = await Client(Handler.Answering(HttpStatusCode.ServiceUnavailable, "down")).DeactivateAsync(
            new DeactivateRequest { Clave = "ABCD-1234", HuellaEquipo = Request.HuellaEquipo });

        Assert.True(outcome.Reached);
        Assert.Equal(new LicenseText("LicHttpStatus", "503"), outcome.Text);
    }

    [Fact]
    public async Task ATimeoutIsAnOutcomeButTheCallersCancellationPropagates()
    {
        var hanging = new Handler(async (_, token) =>
        {
            // The handler never answers, so only the HttpClient timeout or the caller's token can
            // end the call.
            await Task.Delay(Timeout.Infinite, token);
            return new HttpResponseMessage(HttpStatusCode.OK);
        });

        // HttpClient's own 200 ms timeout becomes an unreached outcome keyed LicNoAnswer, not an
        // exception.
        var outcome = await Client(hanging, TimeSpan.FromMilliseconds(200)).ValidateAsync(Request);
        Assert.False(outcome.Reached);
        Assert.Equal("LicNoAnswer", outcome.Text!.Key);

        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        // With the default 20-second timeout, the caller's token firing after 200 ms must surface
        // as OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Client(hanging).ValidateAsync(Request, cancel.Token));
    }
}
