using System.Net;
using System.Text;

namespace Dravonix.Licencias.Cliente.Tests;

/// <summary>
/// Answers the library's HTTP calls in place of the licence server and records what was sent.
/// </summary>
public sealed class Handler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer) : HttpMessageHandler
{
    public List<(Uri Uri, string Body)> Calls { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Calls.Add((request.RequestUri!, await request.Content!.ReadAsStringAsync(cancellationToken)));
        return await answer(request, cancellationToken);
    }

    public static Handler Answering(HttpStatusCode status, string body) =>
        new((_, _) => Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") }));

    public static Handler Refusing(int resultado, string detail) =>
        Answering(HttpStatusCode.Forbidden, $$"""{"title":"Rechazada","detail":"{{detail}}","resultado":{{resultado}},"resultadoNombre":"Rechazo"}""");

    public static Handler Unreachable() => new((_, _) => throw new HttpRequestException("Connection refused"));
}

/// <summary>
/// The library joined as a program joins it: options, a store on a temporary file, a client and
/// this machine's fingerprint.
/// </summary>
public sealed class Setup : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("licencias-").FullName;

    public Setup(Handler? handler = null)
    {
        Handler = handler ?? Handler.Unreachable();
        Store = new LicenseStore(Path.Combine(_dir, "licencia.json"));
        Manager = new LicenseManager(Options, Store, new LicenseClient(Options, new HttpClient(Handler)), new PortableMachineFingerprint());
    }

    public static LicenseOptions Options { get; } = new()
    {
        SoftwareCode = "PRUEBAS",
        BaseAddress = new Uri("http://localhost/api/v1/licencias/"),
    };

    public Handler Handler { get; }
    public LicenseStore Store { get; }
    public LicenseManager Manager { get; }

    /// <summary>A well-formed token whose signature was never made by the server.</summary>
    public static string ForeignToken(string payloadJson = """{"tipo":1}""") =>
        LicenseToken.Compose(payloadJson, new byte[64]);

    public void Dispose() => Directory.Delete(_dir, recursive: true);
}
