/*
 * Tests LicenseManager through Setup, which gives each test its own temporary store file and a
 * handler that records every post. The cases cover resolving the stored licence at start, plus the
 * trial, activation, revalidation and release requests. They check both the JSON body sent and
 * what is left in the store afterwards. Refusals are 403 problem answers carrying a resultado
 * number, and in every refusal case no token or key gets stored. Tokens built with
 * Setup.ForeignToken never verify, so a stored token only stands for the presence of one.
 */
using System.Text.Json;

namespace Dravonix.Licencias.Cliente.Tests;

public class LicenseManagerTests
{
    // Resolve at start.
    [Fact]
    public void Resolve_WithNoFile_IsNotActivatedAndTheGuardSaysWhy()
    {
        using var setup = new Setup();

        var state = setup.Manager.Resolve();

        Assert.Equal(LicenseStatus.NotActivated, state.Status);
        Assert.False(LicenseGuard.CanOpenSession(state));
        Assert.Equal("LicReasonNotActivated", LicenseGuard.Reason(state)!.Key);
    }

    [Fact]
    public void Resolve_WithATokenNotSignedByTheServer_IsInvalid()
    {
        using var setup = new Setup();
        // The payload carries this machine's fingerprint, so the token matches the machine but is
        // not signed by the server; Resolve must give Invalid with no payload.
        var hwid = setup.Manager.Fingerprint;
        setup.Store.Save(new StoredLicense { Token = Setup.ForeignToken($$"""{"sw":"PRUEBAS","vmaj":1,"tipo":1,"hwid":"{{hwid}}"}""") });

        var state = setup.Manager.Resolve();

        Assert.Equal(LicenseStatus.Invalid, state.Status);
        Assert.Null(state.Payload);
        Assert.False(LicenseGuard.CanOpenSession(state));
    }

    [Fact]
    public void Resolve_WithAGarbledFile_ReadsAsNoLicence()
    {
        using var setup = new Setup();
        // The JSON is cut off: Load must return an empty StoredLicense instead of throwing, and
        // Resolve treats it as not activated.
        File.WriteAllText(setup.Store.FilePath, """{"token": "abc""");

        Assert.Equal(new StoredLicense(), setup.Store.Load());
        Assert.Equal(LicenseStatus.NotActivated, setup.Manager.Resolve().Status);
    }

    [Fact]
    public void Resolve_KeepsALaterHighWaterMarkOnlyBesideAToken()
    {
        using var setup = new Setup();
        // A mark 30 days ahead survives Resolve while a token sits beside it; with no token,
        // Resolve leaves a mark earlier than the one saved.
        var later = DateTimeOffset.UtcNow.AddDays(30);

        setup.Store.Save(new StoredLicense { Token = Setup.ForeignToken(), HighWaterMarkUtc = later });
        setup.Manager.Resolve();
        Assert.Equal(later, setup.Store.Load().HighWaterMarkUtc);

        setup.Store.Save(new StoredLicense { HighWaterMarkUtc = later });
        setup.Manager.Resolve();
        Assert.True(setup.Store.Load().HighWaterMarkUtc < later);
    }

    // Trial.
    [Fact]
    public async Task StartTrial_PostsToPruebaAndARefusalStoresNothing()
    {
        // The refusal carries resultado 5 and a detail text that must reach state.Message
        // unchanged.
        using var setup = new Setup(Handler.Refusing(5, "Ya hubo una prueba para ana@example.com"));

        var state = await setup.Manager.StartTrialAsync("ana@example.com", "Ana", "Acme");

        // Exactly one post, whose body uses the wire names softwareCodigo, correo, nombre, empresa
        // and huellaEquipo.
        var (uri, body) = Assert.Single(setup.Handler.Calls);
        Assert.Equal("http://localhost/api/v1/licencias/prueba", uri.ToString());
        var json = JsonDocument.Parse(body).RootElement;
        Assert.Equal("PRUEBAS", json.GetProperty("softwareCodigo").GetString());
        Assert.Equal("ana@example.com", json.GetProperty("correo").GetString());
        Assert.Equal("Ana", json.GetProperty("nombre").GetString());
        Assert.Equal("Acme", json.GetProperty("empresa").GetString());
        Assert.Equal(new PortableMachineFingerprint().Compute(), json.GetProperty("huellaEquipo").GetString());

        Assert.Equal(LicenseStatus.NotActivated, state.Status);
        Assert.Equal("Ya hubo una prueba para ana@example.com", state.Message);
        // After a refusal no token is saved, and ReadKey gives an empty string because no key was
        // written.
        Assert.Null(setup.Store.Load().Token);
        Assert.Equal(string.Empty, setup.Store.ReadKey());
    }

    // Activate.
    [Theory]
    [InlineData(4, LicenseStatus.Revoked)]
    [InlineData(3, LicenseStatus.Expired)]
    [InlineData(5, LicenseStatus.NotActivated)]
    public async Task Activate_SendsTheCleanKeyAndARefusalSetsTheStatus(int resultado, LicenseStatus expected)
    {
        // Resultado decides the status: 4 gives Revoked, 3 gives Expired, 5 gives NotActivated.
        using var setup = new Setup(Handler.Refusing(resultado, "Llave rechazada"));

        // The key has spaces around it and is lower-case; the body must carry it trimmed and
        // upper-cased as "ABCD-1234".
        var state = await setup.Manager.ActivateAsync("  abcd-1234 ", "ana@example.com", "Ana");

        var (uri, body) = Assert.Single(setup.Handler.Calls);
        Assert.EndsWith("/licencias/activar", uri.ToString());
        Assert.Equal("ABCD-1234", JsonDocument.Parse(body).RootElement.GetProperty("clave").GetString());
        Assert.Equal(expected, state.Status);
        Assert.Equal("Llave rechazada", state.Message);
        Assert.Null(setup.Store.Load().Token);
        Assert.Equal(string.Empty, setup.Store.ReadKey());
    }

    // Revalidate.
    [Fact]
    public async Task Revalidate_WithNoStoredKey_SendsNothing()
    {
        // With no stored key nothing is posted, even though the handler would answer, and a
        // NotActivated state asks for no revalidation.
        using var setup = new Setup(Handler.Refusing(5, "no"));

        var state = await setup.Manager.RevalidateAsync();

        Assert.Empty(setup.Handler.Calls);
        Assert.Equal(LicenseStatus.NotActivated, state.Status);
        Assert.False(setup.Manager.ShouldRevalidate(state));
    }

    [Fact]
    public async Task Revalidate_WithAStoredKeyAndNoServer_SaysNoContact()
    {
        using var setup = new Setup(Handler.Unreachable());
        // With a key stored but the server unreachable, one call is tried, the text is
        // LicNoContact and the key is kept.
        setup.Store.WriteKey("ABCD-1234");

        var state = await setup.Manager.RevalidateAsync();

        Assert.Single(setup.Handler.Calls);
        Assert.Equal("LicNoContact", state.Text!.Key);
        Assert.Equal(LicenseStatus.NotActivated, state.Status);
        Assert.Equal("ABCD-1234", setup.Store.ReadKey());
    }

    [Fact]
    public void ShouldRevalidate_FollowsTheStatusThenTheWindow()
    {
        using var setup = new Setup();
        var now = setup.Manager.Now;

        // The status decides first: never for Invalid, always for RequiresRevalidation and
        // RevalidationOverdue. For Active, Vt decides: 1 day ahead asks, 10 days ahead does not,
        // and no Vt does not.
        Assert.False(setup.Manager.ShouldRevalidate(new LicenseState(LicenseStatus.Invalid)));
        Assert.True(setup.Manager.ShouldRevalidate(new LicenseState(LicenseStatus.RequiresRevalidation)));
        Assert.True(setup.Manager.ShouldRevalidate(new LicenseState(LicenseStatus.RevalidationOverdue)));
        Assert.True(setup.Manager.ShouldRevalidate(new LicenseState(LicenseStatus.Active, new LicensePayload { Vt = now.AddDays(1) })));
        Assert.False(setup.Manager.ShouldRevalidate(new LicenseState(LicenseStatus.Active, new LicensePayload { Vt = now.AddDays(10) })));
        Assert.False(setup.Manager.ShouldRevalidate(new LicenseState(LicenseStatus.Active, new LicensePayload())));
    }

    // Release.
    [Fact]
    public async Task Release_WithNoKey_ClearsWithoutACall()
    {
        using var setup = new Setup(Handler.Refusing(5, "no"));
        // A token but no key: release cannot be requested, so the store file is deleted without
        // any post.
        setup.Store.Save(new StoredLicense { Token = Setup.ForeignToken() });

        var state = await setup.Manager.ReleaseAsync();

        Assert.Empty(setup.Handler.Calls);
        Assert.False(File.Exists(setup.Store.FilePath));
        Assert.Equal(LicenseStatus.NotActivated, state.Status);
    }

    [Fact]
    public async Task Release_WhenRefused_ClearsNothingAndSaysWhy()
    {
        using var setup = new Setup(Handler.Refusing(5, "Equipo no activado con ABCD-1234"));
        // Token and key are both stored; a refused release must leave both in place and pass the
        // server's detail to Message.
        setup.Store.Save(new StoredLicense { Token = Setup.ForeignToken() });
        setup.Store.WriteKey("ABCD-1234");

        var state = await setup.Manager.ReleaseAsync();

        var (uri, body) = Assert.Single(setup.Handler.Calls);
        Assert.EndsWith("/licencias/desactivar", uri.ToString());
        // The release body identifies the machine by the manager's own fingerprint.
        Assert.Equal(setup.Manager.Fingerprint, JsonDocument.Parse(body).RootElement.GetProperty("huellaEquipo").GetString());
        Assert.Equal("Equipo no activado con ABCD-1234", state.Message);
        Assert.NotNull(setup.Store.Load().Token);
        Assert.Equal("ABCD-1234", setup.Store.ReadKey());
    }
}
