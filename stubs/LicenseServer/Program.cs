// Stand-in for the licence server ("motor central"), which is not part of this project. It serves
// the four paths that LicenseClient posts to and always refuses: a Problem Details answer with a
// refusing resultado that names what it was sent. It never answers success and never issues a token.
// Start: dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.1:5080
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();

foreach (var accion in new[] { "prueba", "activar", "validar", "desactivar" })
{
    app.MapPost($"/api/v1/licencias/{accion}", (JsonElement body) =>
    {
        // A trial names the person by e-mail; the other requests carry the key.
        var campo = accion == "prueba" ? "correo" : "clave";
        var valor = body.ValueKind == JsonValueKind.Object && body.TryGetProperty(campo, out var v) ? v.ToString() : "";
        return Results.Problem(
            title: "Solicitud rechazada",
            detail: $"El servidor de sustitución rechaza la solicitud de {accion} con {campo} '{valor}'.",
            statusCode: StatusCodes.Status403Forbidden,
            extensions: new Dictionary<string, object?> { ["resultado"] = 2, ["resultadoNombre"] = "Rechazada" });
    });
}

app.Run();
