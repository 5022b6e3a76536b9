namespace Dravonix.Licencias.Cliente;

/// <summary>
/// Configuración del cliente de licencias.
/// </summary>
public sealed record LicenseOptions
{
    /// <summary>
    /// Dirección del servidor de licencias que se usa si no se indica otra.
    /// </summary>
    public const string ServerAddress = "https://licencias.example/api/v1/licencias/";

    /// <summary>
    /// Clave pública del servidor, en PEM. Va escrita aquí para que la
    /// confianza no dependa de nada que se descargue.
    /// </summary>
    public const string ServerPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAED8Ts0gB7SQj8AXHa2KQT/B2S+khb\n" +
        "fcD5dsF9qc1qktU7CmJn7tmdK9szYbLkl9sqOZbz0lJDIKOiLlT1sA1vCQ==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Identifies the product to the licensing server; it is required because there is no sensible
    /// default.
    /// </summary>
    public required string SoftwareCode { get; init; }

    /// <summary>
    /// Defaults to ServerAddress; the trailing slash matters when relative paths are resolved
    /// against this Uri.
    /// </summary>
    public Uri BaseAddress { get; init; } = new(ServerAddress);

    public string Version { get; init; } = "1.0.0";

    /// <summary>
    /// Kept separately from Version, so nothing here checks that the two agree.
    /// </summary>
    public int VersionMajor { get; init; } = 1;

    /// <summary>
    /// Cada cuánto se revalida con el servidor.
    /// </summary>
    public TimeSpan RevalidateWindow { get; init; } = TimeSpan.FromDays(2);

    /// <summary>
    /// Cuánto se acepta seguir sin hablar con el servidor una vez conocido.
    /// </summary>
    public TimeSpan OfflineGrace { get; init; } = TimeSpan.FromDays(14);

    /// <summary>Con cuántos días de sobra se muestra el aviso de caducidad.</summary>
    public int WarnDaysLeft { get; init; } = 5;

    /// <summary>
    /// Bounds each call to the server; with a long wait the screens would sit on the old state.
    /// </summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// La clave pública que valida los mensajes del servidor.
    /// </summary>
    public string PublicKeyPem { get; init; } = ServerPublicKeyPem;

    /// <summary>
    /// La plataforma en la que corre el programa.
    /// </summary>
    public static string CurrentPlatform()
    {
        // Android is tested first so it wins over any broader check that might also match the same
        // device.
        if (OperatingSystem.IsAndroid()) return "Android";
        if (OperatingSystem.IsWindows()) return "Windows";
        if (OperatingSystem.IsMacOS()) return "macOS";
        if (OperatingSystem.IsLinux()) return "Linux";
        // An unknown system is reported as Windows, so the server always receives one of these
        // four names.
        return "Windows";
    }

    /// <summary>
    /// El sistema operativo, con su versión.
    /// </summary>
    public static string CurrentOperatingSystem() => System.Environment.OSVersion.VersionString;

    /// <summary>
    /// El nombre del equipo.
    /// </summary>
    public static string CurrentMachineName() => System.Environment.MachineName;
}
