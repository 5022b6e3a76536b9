namespace Dravonix.Licencias.Cliente;

/// <summary>
/// El almacén en memoria: para las pruebas. No es para producción.
/// </summary>
public sealed class MemoryLicenseSecretStore : ILicenseSecretStore
{
    private readonly Dictionary<string, string> _values = new();

    /// <summary>
    /// A missing name gives null, which LicenseStore.ReadKey turns into an empty key.
    /// </summary>
    public string? Read(string name) => _values.TryGetValue(name, out var value) ? value : null;

    public void Write(string name, string? value)
    {
        ArgumentNullException.ThrowIfNull(name);

        // Writing null or empty deletes the entry, so a stored empty key never exists.
        if (string.IsNullOrEmpty(value))
        {
            _values.Remove(name);
            return;
        }

        _values[name] = value;
    }
}
