/*
 * Tests the rules that need no server. They cover which statuses LicenseGuard lets open a session
 * and which reason key blocks the rest, and when a trial warning is due. They also cover how
 * LicenseToken.Verify sorts missing, malformed and wrongly signed tokens, how MachineFingerprint
 * normalises its parts, how LicenseStore keeps the key out of its file, and how LicenseText fills
 * a template.
 */
using System.Text;

namespace Dravonix.Licencias.Cliente.Tests;

public class RulesTests
{
    // The guard.
    [Theory]
    [InlineData(LicenseStatus.Active, true, null)]
    [InlineData(LicenseStatus.Trial, true, null)]
    [InlineData(LicenseStatus.RequiresRevalidation, true, null)]
    [InlineData(LicenseStatus.NotActivated, false, "LicReasonNotActivated")]
    [InlineData(LicenseStatus.RevalidationOverdue, false, "LicReasonOverdue")]
    [InlineData(LicenseStatus.Expired, false, "LicReasonExpired")]
    [InlineData(LicenseStatus.Revoked, false, "LicReasonRevoked")]
    [InlineData(LicenseStatus.Invalid, false, "LicReasonInvalid")]
    public void Guard_OpensOnlyUsableStatesAndNamesTheReasonOtherwise(LicenseStatus status, bool opens, string? reason)
    {
        // Only Active, Trial and RequiresRevalidation open a session and give no reason; each
        // other status has its own reason key.
        var state = new LicenseState(status);

        Assert.Equal(opens, LicenseGuard.CanOpenSession(state));
        Assert.Equal(reason, LicenseGuard.Reason(state)?.Key);
    }

    [Fact]
    public void Guard_WarnsOnlyForATrialAtOrUnderWarnDaysLeft()
    {
        var now = DateTimeOffset.UtcNow;
        // With WarnDaysLeft 5, a trial ending in 5 days warns and one in 6 does not. An Active
        // licence with 1 day left never warns, and a trial with no payload does not.
        var options = Setup.Options with { WarnDaysLeft = 5 };
        LicenseState In(LicenseStatus status, int days) => new(status, new LicensePayload { Exp = now.AddDays(days) });

        Assert.True(LicenseGuard.ShouldWarn(In(LicenseStatus.Trial, 5), now, options));
        Assert.False(LicenseGuard.ShouldWarn(In(LicenseStatus.Trial, 6), now, options));
        Assert.False(LicenseGuard.ShouldWarn(In(LicenseStatus.Active, 1), now, options));
        Assert.False(LicenseGuard.ShouldWarn(new LicenseState(LicenseStatus.Trial), now, options));
    }

    // Token checks.
    [Theory]
    [InlineData(null, TokenProblem.Missing)]
    [InlineData("  ", TokenProblem.Missing)]
    [InlineData("sinpunto", TokenProblem.Malformed)]
    [InlineData(".firma", TokenProblem.Malformed)]
    [InlineData("e30.a*b", TokenProblem.Malformed)]
    public void Verify_RejectsMissingAndMalformedTokens(string? token, TokenProblem expected)
    {
        // The cases: null and blank tokens are Missing; no dot, an empty part before the dot, or a
        // '*' after it are Malformed. Each rejection comes with a null payload.
        Assert.Equal((expected, null), LicenseToken.Verify(token, "huella", DateTimeOffset.UtcNow, Setup.Options));
    }

    [Fact]
    public void Verify_RejectsASignatureThatIsNotTheServers_AndComposeRoundTrips()
    {
        var json = """{"sw":"PRUEBAS","vmaj":1,"tipo":1}""";
        var token = Setup.ForeignToken(json);

        // Compose puts the payload before the dot and the signature after it, both in base64url;
        // decoding each half gives back the JSON and the 64 bytes, yet Verify reports
        // BadSignature.
        Assert.Equal(json, Encoding.UTF8.GetString(LicenseToken.FromBase64Url(token[..token.IndexOf('.')])));
        Assert.Equal(new byte[64], LicenseToken.FromBase64Url(token[(token.IndexOf('.') + 1)..]));
        Assert.Equal((TokenProblem.BadSignature, null),
            LicenseToken.Verify(token, "huella", DateTimeOffset.UtcNow, Setup.Options));
    }

    // Fingerprint.
    [Fact]
    public void Fingerprint_IgnoresBlankPartsSpacesAndCase()
    {
        // Blank parts are dropped, and spaces and case are ignored, so ("pc1", " ", "linux")
        // equals (" PC1 ", "Linux"); an extra part changes the print.
        var print = MachineFingerprint.FromParts("pc1", " ", "linux");

        Assert.Equal(print, MachineFingerprint.FromParts(" PC1 ", "Linux"));
        Assert.NotEqual(print, MachineFingerprint.FromParts("pc1", "linux", "4"));
        Assert.True(MachineFingerprint.IsWellFormed(print));
        // IsWellFormed rejects an upper-cased print and one a character short, so the form is
        // lower-case and of fixed length.
        Assert.False(MachineFingerprint.IsWellFormed(print.ToUpperInvariant()));
        Assert.False(MachineFingerprint.IsWellFormed(print[1..]));

        var portable = new PortableMachineFingerprint();
        Assert.True(MachineFingerprint.IsWellFormed(portable.Compute()));
        // Two separate PortableMachineFingerprint instances compute the same value on one machine.
        Assert.Equal(portable.Compute(), new PortableMachineFingerprint().Compute());
    }

    // Store.
    [Fact]
    public void Store_KeepsEveryFieldUnderItsWireNameAndTheKeyApart()
    {
        using var setup = new Setup();
        var saved = new StoredLicense
        {
            Token = "abc.def", KeySuffix = "1234", LastValidatedUtc = DateTimeOffset.UtcNow, IsTrial = true,
            MaxActivations = 3, ActiveDevices = 2, HighWaterMarkUtc = DateTimeOffset.UtcNow.AddDays(1),
        };

        setup.Store.Save(saved);
        // The key is written apart from the record; the file must hold each field under its wire
        // name but never the key's text.
        setup.Store.WriteKey("ABCD-SECRETA-1234");

        Assert.Equal(saved, setup.Store.Load());
        var file = File.ReadAllText(setup.Store.FilePath);
        foreach (var name in new[] { "token", "claveSufijo", "ultimaRevalidacionUtc", "esPrueba", "maxActivaciones", "equiposActivos", "fechaMaximaVistaUtc" })
            Assert.Contains($"\"{name}\"", file);
        Assert.DoesNotContain("SECRETA", file);
        Assert.Equal("ABCD-SECRETA-1234", setup.Store.ReadKey());

        // Clear removes both the file and the key, so ReadKey then gives an empty string.
        setup.Store.Clear();
        Assert.False(File.Exists(setup.Store.FilePath));
        Assert.Equal(string.Empty, setup.Store.ReadKey());
    }

    // LicenseText.Fill.
    [Fact]
    public void Text_FillsTheArgumentAndLeavesATemplateWithoutOneAlone()
    {
        // Fill puts the argument in place of {0}; with no argument, a template containing braces
        // comes back unchanged.
        Assert.Equal("PRUEBAS está activado", new LicenseText("LicOn", "PRUEBAS").Fill("{0} está activado"));
        Assert.Equal("Sin {llave}", new LicenseText("LicOff").Fill("Sin {llave}"));
    }
}
