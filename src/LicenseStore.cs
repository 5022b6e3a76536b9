using System.Text.Json;

namespace Dravonix.Licencias.Cliente;

/// <summary>
/// Guarda y lee lo que el programa recuerda entre arranques, más la llave en
/// la cuenta del usuario mediante<c>ILicenseSecretStore</c>.
/// </summary>
/// <remarks>
/// La llave no vive en este fichero: va aparte, en el <see cref="ILicenseSecretStore"/>.
/// </remarks>
public sealed class LicenseStore
{
    /// <summary>Nombre con el que la llave se guarda en la cuenta del usuario.</summary>
    public const string KeySecretName = "license360.key";

    /// <summary>
    /// The licence JSON lives here, while the key stays separate in _secrets.
    /// </summary>
    private readonly string _path;
    private readonly ILicenseSecretStore _secrets;

    public LicenseStore(string? path = null, ILicenseSecretStore? secrets = null)
    {
        _path = path ?? DefaultPathFor("Dravonix");
        // Without a secret store the key only lasts as long as this process, so it is lost on
        // restart.
        _secrets = secrets ?? new MemoryLicenseSecretStore();
    }

    /// <summary>
    /// El fichero de licencia, en la carpeta del producto dentro de los datos
    /// de aplicación del usuario.
    /// </summary>
    public static string DefaultPathFor(string carpetaProducto) =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            carpetaProducto,
            "licencia.json");

    /// <summary>La ruta del fichero, para Ayuda → Acerca de.</summary>
    public string FilePath => _path;

    public StoredLicense Load()
    {
        // A first start without a file behaves the same as an empty licence.
        if (!File.Exists(_path)) return new StoredLicense();

        try
        {
            using var stream = File.OpenRead(_path);
            return JsonSerializer.Deserialize(stream, LicenseJson.Default.StoredLicense)
                   ?? new StoredLicense();
        }
        catch (JsonException)
        {
            // Un fichero a medio escribir o manipulado no debe impedir que el
            // programa funcione sin licencia.
            return new StoredLicense();
        }
        catch (IOException)
        {
            // A locked or unreadable file also falls back to no licence instead of stopping the
            // start.
            return new StoredLicense();
        }
        catch (UnauthorizedAccessException)
        {
            return new StoredLicense();
        }
    }

    public void Save(StoredLicense license)
    {
        ArgumentNullException.ThrowIfNull(license);

        string? directory = Path.GetDirectoryName(_path);
        // GetDirectoryName gives empty for a bare file name, and CreateDirectory would reject
        // that.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        // File.Create truncates the file, so a crash during Serialize can leave half-written JSON;
        // Load then treats that as an empty licence.
        using var stream = File.Create(_path);
        JsonSerializer.Serialize(stream, license, LicenseJson.Default.StoredLicense);
    }

    /// <summary>
    /// La llave ya guardada, o vacío si no hay. Lee del <see cref="ILicenseSecretStore"/>.
    /// </summary>
    public string ReadKey() => _secrets.Read(KeySecretName) ?? string.Empty;

    /// <summary>
    /// Guarda la llave en el <see cref="ILicenseSecretStore"/> sin tocar el JSON.
    /// </summary>
    public void WriteKey(string? key) => _secrets.Write(KeySecretName, key);

    /// <summary>Deja el equipo limpio del todo.</summary>
    public void Clear()
    {
        // The key is removed first, so even if deleting the file fails the key is already gone.
        WriteKey(null);

        try
        {
            if (File.Exists(_path)) File.Delete(_path);
        }
        catch (IOException)
        {
            // Si no se puede borrar, se deja como está.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
