/*
 * Named string storage contract; Read may return null and Write accepts null.
 */
namespace Dravonix.Licencias.Cliente;
public interface ILicenseSecretStore
{
    string? Read(string name);
    void Write(string name, string? value);
}
